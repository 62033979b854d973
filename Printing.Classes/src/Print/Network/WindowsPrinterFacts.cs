/*
 * Answers printer questions for the core printing code from the Windows installed-printer list,
 * and delegates the virtual-writer and raw-port checks to WindowsPrinterPorts.
 */
using System.Drawing.Printing;
using System.Net;
using ObbeRo.Core.Printing;

namespace Printing.Classes.Print.Network;

/// <summary>Installed printers, determined through <see cref="PrinterSettings"/>. GDI reports only the
/// local name, none of the aliases a spooler can carry.</summary>
public sealed class WindowsPrinterFacts : IPrinterFacts
{
    public string DefaultPrinterName()
    {
        // A fresh PrinterSettings names the default printer; any failure, or a missing name,
        // yields an empty string.
        try
        {
            return new PrinterSettings().PrinterName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public IReadOnlyList<string> InstalledPrinters() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    public IReadOnlyList<string> NamesOf(string printerName) => new[] { printerName };

    public bool IsVirtualWriter(string printerName) => WindowsPrinterPorts.IsVirtualWriter(printerName);

    /// <summary>
    /// Differs from IsVirtualWriter only by leaving PDF markers out of the port check.
    /// </summary>
    public bool IsKnownVirtualWriter(string printerName) => WindowsPrinterPorts.IsVirtualWriter(printerName, includePdfMarkers: false);

    public bool TryGetRawEndpoint(string printerName, out IPEndPoint? endpoint) =>
        WindowsPrinterPorts.TryGetRawEndpoint(printerName, out endpoint);
}
