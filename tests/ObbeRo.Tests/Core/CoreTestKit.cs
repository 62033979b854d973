/*
 * Shared helpers for the Core tests. TestFiles hands out fresh paths under one temporary root and,
 * on first use, points Core's receipt-file folder at that root. FakeFacts answers printer
 * questions from a fixed list of installed names, with "Bar" and "bar_queue" as two names of one
 * printer and only "Bar" reachable on a socket. RecordingHost keeps every bill, order and
 * cash-drawer request it gets, so a test can check what reached the host.
 */
using System.Net;
using ObbeRo.Core.Models;
using ObbeRo.Core.Printing;
using ObbeRo.Core.PrintServer;

namespace ObbeRo.Tests.Core;

/// <summary>A fresh folder per test run, which is also where Core's diagnostics go.</summary>
static class TestFiles
{
    static readonly string Root = Directory.CreateTempSubdirectory("obbero-core-").FullName;

    /// <summary>
    /// Because this is the static constructor, the folder is redirected before the first NewPath
    /// call of any test.
    /// </summary>
    static TestFiles() => ReceiptFileDestination.FolderForTests = Root;

    /// <summary>
    /// The Guid subfolder is only named here, not created, so tests that write a file themselves
    /// create its folder first; for example, NewPath("settings.json") gives Root/&lt;32 hex
    /// digits&gt;/settings.json.
    /// </summary>
    public static string NewPath(string name) => Path.Combine(Root, Guid.NewGuid().ToString("N"), name);
}

/// <summary>The installed printers a test says there are; one of them is reachable at an address.</summary>
sealed class FakeFacts(params string[] installed) : IPrinterFacts
{
    public string DefaultPrinter { get; set; } = string.Empty;
    public string DefaultPrinterName() => DefaultPrinter;
    public IReadOnlyList<string> InstalledPrinters() => installed;
    /// <summary>
    /// Asking with either name returns both, so a rule or lookup under one name also matches the
    /// other; every other name has only itself.
    /// </summary>
    public IReadOnlyList<string> NamesOf(string printerName) => printerName is "Bar" or "bar_queue" ? ["Bar", "bar_queue"] : [printerName];
    /// <summary>
    /// A case-sensitive "PDF" anywhere in the name is enough, so "Save as PDF" counts.
    /// </summary>
    public bool IsVirtualWriter(string printerName) => printerName.Contains("PDF");
    public bool IsKnownVirtualWriter(string printerName) => IsVirtualWriter(printerName);

    public bool TryGetRawEndpoint(string printerName, out IPEndPoint? endpoint)
    {
        // Only the exact name "Bar" gets the loopback port 9100 endpoint; "bar_queue" gets none,
        // even though NamesOf links the two.
        endpoint = printerName == "Bar" ? new IPEndPoint(IPAddress.Loopback, 9100) : null;
        return endpoint is not null;
    }
}

sealed class RecordingHost : IPrintHost
{
    public List<BillPrint> Bills { get; } = [];
    public List<OrderPrint> Orders { get; } = [];
    public List<string?> Drawers { get; } = [];

    /// <summary>
    /// Each list is locked while it is added to, so calls that arrive on different threads cannot
    /// interleave inside List.Add.
    /// </summary>
    public Task PrintBill(BillPrint billPrint) { lock (Bills) Bills.Add(billPrint); return Task.CompletedTask; }
    public Task PrintOrder(OrderPrint orderPrint) { lock (Orders) Orders.Add(orderPrint); return Task.CompletedTask; }
    /// <summary>
    /// The printer name is recorded as given, null included, and the drawer always reports that it
    /// opened.
    /// </summary>
    public bool OpenCashDrawer(string? printerName) { lock (Drawers) Drawers.Add(printerName); return true; }
}
