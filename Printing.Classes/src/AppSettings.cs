/*
 * Keeps the print page height and width and the workstation name in static fields backed by values
 * under one current-user registry key. init loads stored values into the fields, and each setter
 * writes the registry and then the field. The height and width getters return only the cached
 * field, while workStation rereads the registry on each get.
 */
using Microsoft.Win32;

namespace Printing.Classes
{
    internal class AppSettings
    {
        private static string _masterURI = "";
        private static string subKeyName = @"Software\ObbeRo\Settings";
        private static string _startMode = "Normal";

        private static int _posPrintPageHeight = 297;
        private static int _posPrintPageWidth = -1;
        private static string _workStation = "";

        internal static int POSPrintHeight
        {
            get => _posPrintPageHeight;
            // Writes the registry before the field, so if the write throws, the cached height
            // stays as it was. An int is stored as a DWORD, which init reads back with an (int)
            // cast.
            set
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("POSPrintHeight", value);
                _posPrintPageHeight = value;
            }
        }

        internal static int POSPrintWidth
        {
            get => _posPrintPageWidth;
            set
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("POSPrintWidth", value);
                _posPrintPageWidth = value;
            }
        }

        internal static string workStation
        {
            // Reads the registry every time, and gives the cached field when the key or value is
            // absent.
            get
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(subKeyName);
                return key?.GetValue("WorkStation")?.ToString() ?? _workStation;
            }
            set
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName);
                key.SetValue("WorkStation", value);
                _workStation = value;
            }
        }

        /// <summary>
        /// Copies each stored value into its field and keeps the default for any value that is
        /// absent. A missing key makes OpenSubKey return null, so the first GetValue throws
        /// NullReferenceException; that exception is swallowed and all three defaults stand.
        /// </summary>
        internal static void init()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(subKeyName);
                object posPrintHeight;
                object posPrintWidth;
                object workstation;

                posPrintHeight = key.GetValue("POSPrintHeight");
                posPrintWidth = key.GetValue("POSPrintWidth");
                workstation = key.GetValue("WorkStation");

                if (posPrintHeight != null)
                {
                    _posPrintPageHeight = (int)posPrintHeight;
                }
                if (posPrintWidth != null)
                {
                    _posPrintPageWidth = (int)posPrintWidth;
                }
                if (workstation != null)
                {
                    _workStation = (string)workstation;
                }
            }
            catch (NullReferenceException)
            {

            }
            catch (Exception)
            {
            }
        }
    }
}
