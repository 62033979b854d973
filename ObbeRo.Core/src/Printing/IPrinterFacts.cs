using System.Net;

namespace ObbeRo.Core.Printing;

/// <summary>What the operating system knows about the printers installed on this machine.</summary>
public interface IPrinterFacts
{
    /// <summary>The system's default printer, or an empty string when there is none.</summary>
    string DefaultPrinterName();

    IReadOnlyList<string> InstalledPrinters();

    /// <summary>Every name the printer goes by, the given one included.</summary>
    IReadOnlyList<string> NamesOf(string printerName);

    /// <summary>Whether the printer has no hardware behind it, such as a PDF writer.</summary>
    bool IsVirtualWriter(string printerName);

    /// <summary>Whether the printer matches one of the configured virtual writer patterns.</summary>
    bool IsKnownVirtualWriter(string printerName);

    /// <summary>The printer's raw TCP address, when its queue points at one.</summary>
    bool TryGetRawEndpoint(string printerName, out IPEndPoint? endpoint);
}
