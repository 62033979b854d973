namespace ObbeRo.Core.Printing;

/// <summary>The operating system's print queues, as a printing host hands them a job.</summary>
public interface ISystemPrintQueue
{
    /// <summary>A finished byte stream, passed to the printer untouched.</summary>
    void SendRaw(string printerName, byte[] payload, string jobName, int timeoutMs);

    /// <summary>One PDF page, printed at the size it was drawn for.</summary>
    void SendPdf(string printerName, byte[] pdf, string jobName, float widthPoints, float heightPoints, int timeoutMs);

    /// <summary>A whole PDF document, every page at the size given; null page ranges print them all.</summary>
    void SendDocument(string printerName, byte[] pdf, string jobName, float widthPoints, float heightPoints, int copies, string? pageRanges, int timeoutMs);
}
