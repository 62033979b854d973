using System.Reflection;
using ObbeRo.Core.Models;

namespace ObbeRo.Core.Printing;

/// <summary>
/// Saving a document instead of printing it, and the logo a document carries.
/// </summary>
public static class ReceiptFileDestination
{
    /// <summary>
    /// The one place that turns a document number into the name a saved PDF gets. An existing file is never
    /// overwritten: a numbered suffix is added instead.
    /// </summary>
    public static string Reserve(string folder, string stem, string documentNumber)
    {
        var safeStem = Sanitize(stem + " " + documentNumber);
        var path = Path.Combine(folder, safeStem + ".pdf");
        // Names go from "X.pdf" to "X (2).pdf" up to "X (999).pdf"; past that the last candidate
        // is returned even if it exists.
        for (var suffix = 2; File.Exists(path) && suffix < 1000; suffix++)
        {
            path = Path.Combine(folder, $"{safeStem} ({suffix}).pdf");
        }

        return path;
    }

    /// <summary>
    /// File-destination triage. A file printer otherwise leaves no operator trail that ObbeRo reached the file
    /// path at all, which is evidence in the support bundle that the rendered document really left the box.
    /// </summary>
    public static void Record(BillPrint bill, string template, string path, int bytes)
    {
        try
        {
            // One pipe-separated line per saved file, with a sortable local timestamp first.
            AppendDiagnostic(string.Join(" | ",
                DateTime.Now.ToString("s"),
                "printer=" + bill.PrinterName,
                "destination=file",
                "template=" + template,
                "saved=" + path,
                $"bytes={bytes}"));
        }
        catch
        {
            // The file that was just written is the receipt itself; a failed triage note must not turn a
            // successful print into a failed one.
        }
    }

    /// <summary>
    /// Spooler triage for a direct print: what ObbeRo asked the spooler to do, recorded with the printer and
    /// template.
    /// </summary>
    public static void RecordSpooled(BillPrint bill, string template, string detail)
    {
        try
        {
            AppendDiagnostic(string.Join(" | ",
                DateTime.Now.ToString("s"),
                "printer=" + bill.PrinterName,
                "destination=spooler",
                "template=" + template,
                detail));
        }
        catch
        {
            // Triage must not turn a printed receipt into a failed one.
        }
    }

    /// <summary>
    /// Where the diagnostics live: the roaming application data folder, or the user's Logs folder on macOS.
    /// </summary>
    public static string DiagnosticsFolder
    {
        get
        {
            // A test override wins over the per-platform folder.
            if (FolderForTests is { } forTests) return forTests;

            return !OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObbeRo")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Logs", "GARNOTIA Box");
        }
    }

    /// <summary>Tests must not depend on the host's application-data folder existing or being writable.</summary>
    internal static string? FolderForTests { get; set; }

    public static void AppendDiagnostic(string line)
    {
        try
        {
            // Created on every write, so a removed folder is recreated on the next line.
            Directory.CreateDirectory(DiagnosticsFolder);
            File.AppendAllText(Path.Combine(DiagnosticsFolder, "receipt-print-diagnostics.log"), line + Environment.NewLine);
        }
        catch
        {
            // Triage must never turn a printed receipt into a failed one.
        }
    }

    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character not allowed in file names becomes a hyphen, so "A/B 7" saves as "A-B 7".
        var safe = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        // An all-blank name still yields a usable file name.
        return safe.Length == 0 ? "GARNOTIA Receipt" : safe;
    }
}

/// <summary>
/// Which logo a receipt prints.
/// </summary>
public static class ReceiptLogo
{
    private const string DefaultResource = "ObbeRo.Core.Resources.obbero-icon.png";

    /// <summary>
    /// The user's logo is read here, on the box that prints it, and falls back to the built-in mark.
    /// </summary>
    public static byte[] Read(string customLogoPath)
    {
        try
        {
            // A missing or empty path falls through to the built-in logo without error.
            if (File.Exists(customLogoPath))
            {
                return File.ReadAllBytes(customLogoPath);
            }
        }
        catch (Exception)
        {
            // An unreadable logo must not stop the receipt printing: the business identity is still there.
        }

        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(DefaultResource)
            ?? throw new InvalidOperationException($"Resource '{DefaultResource}' is missing from ObbeRo.Core.");
        // Copied into memory so the returned bytes outlive the resource stream.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
