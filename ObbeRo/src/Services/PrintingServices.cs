using Printing.Classes.Print;

namespace ObbeRo.Services
{
    /// <summary>
    /// The printing calls that the page bridge and the print server share.
    /// </summary>
    internal static class PrintingServices
    {
        /// <summary>
        /// Sends the drawer kick over the printer's own route. False when the printer is served by
        /// the Windows spooler, which has no way to pass the command on; delivery failures throw.
        /// </summary>
        internal static bool OpenCashDrawer(string printerName)
        {
            return PrintDispatcher.TryOpenCashDrawer(printerName);
        }
    }
}
