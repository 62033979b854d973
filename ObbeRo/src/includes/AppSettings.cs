/*
 * Keeps application settings in static fields and copies them to a per-user registry key. init
 * loads the stored values into the fields; after that each getter reads only its field. Each
 * setter writes the registry value first and then the field, so a write that throws leaves the old
 * in-memory value. Window bounds are stored as an "x,y,width,height" string and the maximized flag
 * as "1" or "0", and ReadBounds turns that string back into a rectangle.
 */
using Microsoft.Win32;
using System;
using System.Drawing;

namespace ObbeRo.includes
{
    class AppSettings
    {
        private static string _masterURI = "";
        private static string subKeyName = @"Software\ObbeRo\Settings";
        private static string _startMode = "Normal";
        private static int _posPrintPageHeight = 297;
        private static int _posPrintPageWidth = -1;
        private static string _workStation = "";
        private static string _enableRemotePrinting = "0";
        private static Rectangle? _windowBounds = null;
        private static bool _windowMaximized = false;

        internal static string masterURI
        {
            get { return _masterURI; }
            set
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so saving the
                // first setting also creates the key. The using statement disposes the key when
                // the setter ends.
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("URI", value);
                _masterURI = value;
            }
        }

        internal static string startMode
        {
            get { return _startMode; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("StartMode", value);
                _startMode = value;
            }
        }

        internal static string enableRemotePrinting
        {
            get { return _enableRemotePrinting; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("EnableRemotePrinting", value);
                _enableRemotePrinting = value;
            }
        }

        internal static int POSPrintHeight
        {
            get { return _posPrintPageHeight; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                // The int is written as a DWORD, which the (int) cast in init reads back.
                key.SetValue("POSPrintHeight", value);
                _posPrintPageHeight = value;
            }
        }
        internal static int POSPrintWidth
        {
            get { return _posPrintPageWidth; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("POSPrintWidth", value);
                _posPrintPageWidth = value;
            }
        }

        internal static string workStation
        {
            get { return _workStation; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("WorkStation", value);
                _workStation = value;
            }
        }

        // Last window position/size.
        internal static Rectangle? windowBounds
        {
            get { return _windowBounds; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                // A null value is stored as an empty string, which ReadBounds later turns back
                // into null.
                key.SetValue(
                    "WindowBounds",
                    value.HasValue ? $"{value.Value.X},{value.Value.Y},{value.Value.Width},{value.Value.Height}" : ""
                );
                _windowBounds = value;
            }
        }

        internal static bool windowMaximized
        {
            get { return _windowMaximized; }
            set
            {
                using var key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("WindowMaximized", value ? "1" : "0");
                _windowMaximized = value;
            }
        }

        private static Rectangle? ReadBounds(string value)
        {
            // A null input becomes "". Splitting that gives a single part, which fails the count
            // check below.
            var parts = (value ?? "").Split(',');
            // Example: "100,50,800,600" splits into four parts and gives the rectangle
            // (100,50,800,600). "100,50,800" splits into three parts and gives null.
            if (parts.Length != 4)
            {
                return null;
            }

            if (!int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var y)
                || !int.TryParse(parts[2], out var width) || !int.TryParse(parts[3], out var height))
            {
                return null;
            }

            // A zero or negative size is treated the same as no stored value. Negative x or y
            // still passes.
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            return new Rectangle(x, y, width, height);
        }

        internal static void init()
        {
            try
            {
                // OpenSubKey returns null when the key does not exist. The next line then throws
                // NullReferenceException, which is handled by the first catch.
                using var registryKey = Registry.CurrentUser.OpenSubKey(subKeyName);
                // A missing URI or StartMode value stores null in its field. The fields read below
                // instead keep their defaults when their value is missing.
                _masterURI = (string)registryKey.GetValue("URI");
                _startMode = (string)registryKey.GetValue("StartMode");
                _enableRemotePrinting = registryKey.GetValue("EnableRemotePrinting") as string ?? "0";
                var posPrintHeight = registryKey.GetValue("POSPrintHeight");
                var posPrintWidth = registryKey.GetValue("POSPrintWidth");
                var workStation = registryKey.GetValue("WorkStation");
                // These casts expect the DWORD values that the setters write. A value of another
                // type throws InvalidCastException, which the general catch swallows; fields
                // already read keep their new values.
                if (posPrintHeight != null) _posPrintPageHeight = (int)posPrintHeight;
                if (posPrintWidth != null) _posPrintPageWidth = (int)posPrintWidth;
                if (workStation != null) _workStation = (string)workStation;
                _windowBounds = ReadBounds(registryKey.GetValue("WindowBounds") as string);
                _windowMaximized = (registryKey.GetValue("WindowMaximized") as string) == "1";
            }
            catch (NullReferenceException)
            {
                // Setting the values through the setters also writes them to the registry and
                // creates the key, so the next init finds it. Every other field keeps its default.
                masterURI = "";
                startMode = "Normal";
            }
            catch (Exception ex)
            {

            }
        }
    }
}
