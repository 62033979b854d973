using ObbeRo.Core.Printing;

namespace ObbeRo.Mac.Printing;

/// <summary>
/// Sends a job to a queue the way a Mac is supposed to: through CUPS, with the
/// printer's own name. The options say what each overload means —
/// <c>-o raw</c> for a finished byte stream, <c>-o media</c> for a drawn page.
/// </summary>
internal sealed class CupsPrintQueue(CupsPrinters printers) : ISystemPrintQueue
{
    private const string Lp = "/usr/bin/lp";

    // Only A4, either way up, gets a named medium. Everything else keeps its own
    // measurement, in PostScript's points, which is what CUPS reads from -o media.
    private const float A4Width = 595.28f;
    private const float A4Height = 841.89f;

    public void SendRaw(string printerName, byte[] payload, string jobName, int timeoutMs) =>
        Submit(printerName, jobName, payload, timeoutMs, "-o", "raw");

    /// <summary>One page, at the size it was drawn for, printed at full scale.</summary>
    public void SendPdf(string printerName, byte[] pdf, string jobName,
        float widthPoints, float heightPoints, int timeoutMs) =>
        Submit(printerName, jobName, pdf, timeoutMs,
            "-o", "media=" + Media(widthPoints, heightPoints),
            "-o", "print-scaling=none");

    /// <summary>
    /// The whole document, every page at once. There is nothing to page between on a
    /// driver, and nobody to answer a dialog in a headless service.
    /// </summary>
    public void SendDocument(string printerName, byte[] pdf, string jobName,
        float widthPoints, float heightPoints, int copies, string? pageRanges, int timeoutMs)
    {
        // Copies go as text in the invariant culture, so the number does not change with the
        // locale.
        var options = new List<string>
        {
            "-o", "media=" + Media(widthPoints, heightPoints),
            "-n", copies.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // With no ranges given, every page is printed.
        if (!string.IsNullOrEmpty(pageRanges))
        {
            options.AddRange(["-o", "page-ranges=" + pageRanges]);
        }

        Submit(printerName, jobName, pdf, timeoutMs, [.. options]);
    }

    /// <summary>
    /// A4 is recognised within 2 points either way up; anything else rounds up, so 226.4 by 600.1
    /// becomes "Custom.227x601".
    /// </summary>
    private static string Media(float widthPoints, float heightPoints) =>
        (Near(widthPoints, A4Width) && Near(heightPoints, A4Height))
        || (Near(widthPoints, A4Height) && Near(heightPoints, A4Width))
            ? "A4"
            : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Custom.{0:0}x{1:0}", Math.Ceiling(widthPoints), Math.Ceiling(heightPoints));

    private static bool Near(float points, float size) => Math.Abs(points - size) < 2f;

    private void Submit(string printerName, string jobName, byte[] job, int timeoutMs,
        params string[] options)
    {
        // The printer is resolved to its CUPS queue name before anything is run; an unknown name
        // throws with a list of what is there.
        var queue = printers.QueueFor(printerName)
            ?? throw new InvalidOperationException(NoSuchPrinter(printerName));

        var arguments = new List<string> { "-d", queue, "-t", jobName };
        arguments.AddRange(options);
        // "-" makes lp read the job from standard input, where the bytes are written.
        arguments.Add("-");

        var result = ProcessRunner.Run(Lp, [.. arguments], job, timeoutMs);
        // A failed lp throws with its own error text, so the caller sees why the job was refused.
        if (!result.Succeeded)
        {
            throw new InvalidOperationException(
                $"'{printerName}' did not take the job: {result.Error.Trim()}");
        }
    }

    private string NoSuchPrinter(string printerName)
    {
        // Lists descriptions of queues taking jobs, since those are the names people see in System
        // Settings.
        var offered = printers.Offered().Select(p => p.Description).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var list = offered.Count == 0
            ? "This Mac has no printers yet."
            : "Printers on this Mac: " + string.Join(", ", offered) + ".";

        return $"There is no printer named '{printerName}' on this Mac.\n\n{list}\n\n" +
               $"Add the printer in System Settings > Printers & Scanners with the name '{printerName}', " +
               $"or give it an address in Settings… > Printing > Direct Printing…, with Receipt printers on the network turned on.";
    }
}
