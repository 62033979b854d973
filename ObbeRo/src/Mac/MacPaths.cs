/*
 * Derives each per-user location under the home folder's Library: settings and the logo go under
 * Application Support, and browser, update and print-preview data go under Caches. Each path is
 * recomputed on every read, and no folder is created here.
 */
namespace ObbeRo.Mac;

internal static class MacPaths
{
    private static string Library => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");
    public static string Support => Path.Combine(Library, "Application Support", "GARNOTIA Box");
    public static string SettingsFile => Path.Combine(Support, "settings.json");
    public static string Logo => Path.Combine(Support, "logo.png");
    public static string BrowserCache => Path.Combine(Library, "Caches", "GARNOTIA Box", "Browser");
    public static string Updates => Path.Combine(Library, "Caches", "GARNOTIA Box", "Updates");

    public static string PrintPreviews => Path.Combine(Library, "Caches", "GARNOTIA Box", "Print Preview");
}
