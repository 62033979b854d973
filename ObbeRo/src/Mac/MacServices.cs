/*
 * Builds the process-wide printing and pairing services as static fields and wires them to one
 * another and to the settings store. Static fields start in the order written, so anything an
 * earlier field needs from a later one is passed as a lambda and read only when it is called.
 */
using ObbeRo.Core.Browser;
using ObbeRo.Core.Identity;
using ObbeRo.Core.PrintServer;
using ObbeRo.Core.Printing;
using ObbeRo.Mac.Browser;
using ObbeRo.Mac.Identity;
using ObbeRo.Mac.Printing;

namespace ObbeRo.Mac;

/// <summary>The process's one of each service. They are shared singletons, with a single
/// phone-pairing record.</summary>
internal static class MacServices
{
    /// <summary>
    /// Printers is not built yet at this point; the lambda defers the read until CupsPrinters calls
    /// it.
    /// </summary>
    public static readonly CupsPrinters Cups = new(() => Printers.VirtualWriterPatterns);
    public static readonly PrintConfiguration Printers = new(MacSettings.Store, Cups, CupsPrinters.DefaultVirtualWriterPatterns);
    public static readonly CupsPrintQueue PrintQueue = new(Cups);
    public static readonly RenderedPrintHost PrintHost = new(Printers, PrintQueue, () => ReceiptLogo.Read(MacPaths.Logo));
    public static readonly PhonePairing Pairing = new(MacSettings.Store);
    public static readonly RemotePrintServer PrintServer = new(PrintHost, Pairing, Printers);

    /// <summary>
    /// This stays null until ReadIdentity runs, so it must not be read before that.
    /// </summary>
    public static IdentityHeaders Headers { get; private set; } = null!;

    public static void StartPrintServer()
    {
        PrintServer.Start();
        if (WebServer.BrowserPortUnavailable is { } problem)
        {
            ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | print server | {problem}");
        }
    }

    public static void ReadIdentity()
    {
        StartupIdentity identity = new(new MacMachineIdentity());
        Headers = new IdentityHeaders(App.Version, new CachedMachineIdentity(() => identity));
    }
}
