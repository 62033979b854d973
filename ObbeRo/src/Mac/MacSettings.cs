/*
 * Wraps the settings store with typed properties; every get reads the store and every set writes
 * it, with nothing cached. Values are kept as strings: flags as "1" or "0", the window placement
 * as four comma-separated integers and the crash look-back as a round-trip timestamp. All of them
 * are parsed with the invariant culture, so they read back the same on any locale.
 */
using System.Globalization;
using ObbeRo.Core.Settings;

namespace ObbeRo.Mac;

internal static class MacSettings
{
    public const string DefaultMasterUri = "https://apps.service.example/";

    public static readonly ISettingsStore Store = new JsonFileSettingsStore(MacPaths.SettingsFile);

    public sealed record Placement(int X, int Y, int Width, int Height);

    public static string MasterUri
    {
        get
        {
            string stored = Store.GetString("URI", string.Empty);
            // A blank or whitespace value falls back to the default, so storing an empty string
            // resets the address.
            return string.IsNullOrWhiteSpace(stored) ? DefaultMasterUri : stored;
        }
        set => Store.SetString("URI", value);
    }

    public static string StartMode
    {
        get => Store.GetString("StartMode", "Normal");
        set => Store.SetString("StartMode", value);
    }

    public static string ReportPrinter
    {
        get => Store.GetString("ReportPrinter", string.Empty);
        set => Store.SetString("ReportPrinter", value);
    }

    public static bool RemotePrintingEnabled
    {
        // Only the exact string "1" enables it; a missing key or any other text reads as false.
        get => Store.GetString("EnableRemotePrinting", "0") == "1";
        set => Store.SetString("EnableRemotePrinting", value ? "1" : "0");
    }

    public static string WorkStation
    {
        get => Store.GetString("WorkStation", string.Empty);
        set => Store.SetString("WorkStation", value);
    }

    public static Placement? WindowPlacement
    {
        get
        {
            string[] parts = Store.GetString("WindowPlacement", string.Empty).Split(',');
            // For example "10,20,800,600" gives Placement(10, 20, 800, 600). An empty value splits
            // into one part and "10,20,800" into three, so both give null.
            if (parts.Length != 4
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int width)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int height))
            {
                return null;
            }
            return new Placement(x, y, width, height);
        }
        set => Store.SetString("WindowPlacement", value is null ? string.Empty : $"{value.X},{value.Y},{value.Width},{value.Height}");
    }

    // A crash report is sent once; this records how far the look back has already gone.
    public static DateTime? CrashesReportedUntil
    {
        get
        {
            // The value is read as UTC: a stored offset is converted, and a value without one is
            // taken as UTC. An empty or unparsable value gives null.
            return DateTime.TryParse(Store.GetString("CrashesReportedUntil", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime recorded)
                ? recorded
                : null;
        }
        set => Store.SetString("CrashesReportedUntil", value?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty);
    }
}
