/*
 * Checks that RenderedPrintHost renders each bill in the form its printer's route needs. It uses
 * fixed printer facts and a Queue that records jobs instead of printing them. With "Bar = raw" and
 * full-page PDF files switched on, and "Save as PDF" passed to the configuration, bill 42 goes to
 * Bar as ESC/POS bytes and to Office as a PDF, while for the PDF writer it becomes a file in the
 * folder.
 */
using System.Net;
using ObbeRo.Core.Models;
using ObbeRo.Core.Printing;
using ObbeRo.Core.Settings;
using Xunit;

namespace ObbeRo.Tests.Mac;

[Collection("Mac app")]
public class RenderedPrintHostTests
{
    /// <summary>Printers of a machine with one PDF writer, "Save as PDF", and no sockets.</summary>
    private sealed class Facts : IPrinterFacts
    {
        public string DefaultPrinterName() => "Office";
        public IReadOnlyList<string> InstalledPrinters() => ["Office", "Save as PDF"];
        public IReadOnlyList<string> NamesOf(string printerName) => [printerName];
        public bool IsVirtualWriter(string printerName) => printerName == "Save as PDF";
        public bool IsKnownVirtualWriter(string printerName) => IsVirtualWriter(printerName);
        /// <summary>
        /// The assignment sets endpoint to null and the comparison then returns false, so no
        /// printer has a socket.
        /// </summary>
        public bool TryGetRawEndpoint(string printerName, out IPEndPoint? endpoint) => (endpoint = null) is not null;
    }

    /// <summary>The jobs handed to the system's queue: how each was sent, to whom, and its bytes.</summary>
    private sealed class Queue : ISystemPrintQueue
    {
        public List<(string How, string Printer, byte[] Job)> Jobs { get; } = [];
        public void SendRaw(string printerName, byte[] payload, string jobName, int timeoutMs) => Jobs.Add(("raw", printerName, payload));
        public void SendPdf(string printerName, byte[] pdf, string jobName, float widthPoints, float heightPoints, int timeoutMs) => Jobs.Add(("pdf", printerName, pdf));
        public void SendDocument(string printerName, byte[] pdf, string jobName, float widthPoints, float heightPoints, int copies, string? pageRanges, int timeoutMs) => Jobs.Add(("document", printerName, pdf));
    }

    [Fact]
    public async Task EachRouteGetsItsOwnFormOfTheReceipt()
    {
        var folder = Directory.CreateTempSubdirectory("obbero-host-").FullName;
        var printers = new PrintConfiguration(new JsonFileSettingsStore(Path.Combine(folder, "settings.json")), new Facts(), "Save as PDF")
        {
            // UsbRawPrintingEnabled is needed for the "Bar = raw" rule to be followed.
            UsbRawPrintingEnabled = true, PrinterRules = "Bar = raw", FullPageToPdfFile = true, FullPagePdfFolder = folder,
        };
        var queue = new Queue();
        var host = new RenderedPrintHost(printers, queue, () => []);
        BillPrint Bill(string printer) => new()
        {
            ID = 42, PrinterName = printer, Company = new Company { Name = "Corner Cafe" },
            BillItems = [new BillItem { Name = "Tea", Price = 500, Quantity = 1, LineTotal = 500, TaxTypeCode = "A" }],
        };

        await host.PrintBill(Bill("Bar"));
        await host.PrintBill(Bill("Office"));
        await host.PrintBill(Bill("Save as PDF"));

        // Only two jobs reach the queue; the bill for "Save as PDF" is written to a file instead.
        Assert.Equal(["raw Bar", "pdf Office"], queue.Jobs.Select(job => $"{job.How} {job.Printer}"));
        // The raw job starts with the two bytes of EscPos.Initialize.
        Assert.Equal(EscPos.Initialize, queue.Jobs[0].Job[..2]);
        Assert.Equal("%PDF"u8.ToArray(), queue.Jobs[1].Job[..4]);
        // The file name is built from the bill's ID, 42.
        Assert.True(File.Exists(Path.Combine(folder, "GARNOTIA Receipt 42.pdf")));
        // Printing a test page to Office, a printer on the page route, is refused with an
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => host.PrintTestPage(printers.ResolveTarget("Office")));
    }
}
