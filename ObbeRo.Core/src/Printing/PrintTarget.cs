using System.Net;

namespace ObbeRo.Core.Printing;

/// <summary>
/// The concrete transport for one printer, shared by every path that prints so that they can never disagree
/// about how a printer is reached.
/// </summary>
public sealed class PrintTarget
{
    /// <summary>
    /// Endpoint is set only for the socket route; chunk settings are zero on every other route.
    /// </summary>
    public PrintRoute Route { get; }
    public string PrinterName { get; }
    public IPEndPoint? Endpoint { get; }
    public int PaperWidthDots { get; }
    public int ChunkSize { get; }
    public int ChunkDelayMs { get; }

    private PrintTarget(PrintRoute route, string printerName, IPEndPoint? endpoint, int paperWidthDots, int chunkSize, int chunkDelayMs)
    {
        Route = route;
        PrinterName = printerName;
        Endpoint = endpoint;
        PaperWidthDots = paperWidthDots;
        ChunkSize = chunkSize;
        ChunkDelayMs = chunkDelayMs;
    }

    /// <summary>
    /// Every route except legacy is treated as direct, including spooler raw.
    /// </summary>
    public bool IsDirect => Route != PrintRoute.Legacy;

    /// <summary>
    /// Legacy carries no width, endpoint or chunk settings; Describe prints only its name.
    /// </summary>
    public static PrintTarget Legacy(string printerName) => new(PrintRoute.Legacy, printerName, null, 0, 0, 0);

    public static PrintTarget Socket(string printerName, IPEndPoint endpoint, int paperWidthDots, int chunkSize, int chunkDelayMs)
        => new(PrintRoute.Socket, printerName, endpoint, paperWidthDots, chunkSize, chunkDelayMs);

    public static PrintTarget SpoolerRaw(string printerName, int paperWidthDots)
        => new(PrintRoute.SpoolerRaw, printerName, null, paperWidthDots, 0, 0);

    /// <summary>
    /// What the logs and the diagnostics record say happened, in terms the person editing printer settings can
    /// search for. "Where does this receipt come out" must never be a guess.
    /// </summary>
    public string Describe() => Route switch
    {
        PrintRoute.Socket => $"'{PrinterName}' at {Endpoint} ({PaperWidthDots} dots, chunk {ChunkSize}B, delay {ChunkDelayMs}ms)",
        PrintRoute.SpoolerRaw => $"'{PrinterName}' as RAW through its print queue ({PaperWidthDots} dots)",
        _ => $"'{PrinterName}' through the system print queue"
    };
}
