using System;
using System.Threading.Tasks;
using ObbeRo.Core.Models;
using ObbeRo.Core.PrintServer;
using ObbeRo.Core.Printing;
using ObbeRo.includes.Diagnostics;
using Printing.Classes;
using Printing.Classes.Print.Network;

namespace ObbeRo.Services
{
    /// <summary>
    /// This computer's remote print server, with the phone pairing and the printer settings it
    /// checks. One of each per process, all kept in the same registry settings as the rest of the
    /// app.
    /// </summary>
    internal static class PrintingServerService
    {
        private static readonly RegistrySettingsStore Store = new RegistrySettingsStore();

        internal static readonly PhonePairing Pairing = new PhonePairing(Store);

        internal static readonly PrintConfiguration Printers = new PrintConfiguration(Store, new WindowsPrinterFacts(), PrintPreferences.DefaultVirtualWriterPatterns);

        private static readonly RemotePrintServer Server = new RemotePrintServer(new PrintHost(), Pairing, Printers);

        /// <summary>
        /// Why the server is not running; null while it is.
        /// </summary>
        internal static string StartFailure
        {
            get { return Server.StartFailure; }
        }

        /// <summary>
        /// Throws when the server cannot start. The local browser port is optional, so losing it
        /// only leaves a note in the diagnostics log.
        /// </summary>
        internal static void Start()
        {
            Server.Start();
            if (WebServer.BrowserPortUnavailable is { } problem)
            {
                Diagnostic.Note("print server", problem);
            }
        }

        /// <summary>
        /// Prints what arrives over the network the way the page bridge prints it.
        /// </summary>
        private sealed class PrintHost : IPrintHost
        {
            public Task PrintBill(BillPrint billPrint)
            {
                return PrintUtils.PrintBill(billPrint);
            }

            public Task PrintOrder(OrderPrint orderPrint)
            {
                return PrintUtils.PrintOrder(orderPrint);
            }

            /// <summary>
            /// A drawer kick that cannot be delivered becomes false, so a bill that printed is not
            /// answered as failed and sent again.
            /// </summary>
            public bool OpenCashDrawer(string printerName)
            {
                try
                {
                    return PrintingServices.OpenCashDrawer(printerName);
                }
                catch (Exception exception)
                {
                    Diagnostic.Note("cash drawer", $"printer={printerName} | {exception.Message}");
                    return false;
                }
            }
        }
    }
}
