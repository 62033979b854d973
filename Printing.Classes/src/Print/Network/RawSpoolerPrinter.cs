using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Printing.Classes.Print.Network;

/// <summary>
/// Raw bytes through a Windows print queue: the spooler hands them to the port as they are, so the
/// printer's driver never renders them.
/// </summary>
internal static class RawSpoolerPrinter
{
    /// <summary>
    /// Sends the payload as one RAW job. A timeout of zero or less waits the configured
    /// <see cref="PrintPreferences.SpoolerTimeoutMs"/>; a queue that takes longer fails the print.
    /// </summary>
    public static void Send(string printerName, byte[] payload, string docName, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("A RAW job needs a printer name.", nameof(printerName));
        // Nothing to send, so no job is opened on the queue.
        if (payload == null || payload.Length == 0) return;
        int wait = timeoutMs > 0 ? timeoutMs : PrintPreferences.SpoolerTimeoutMs;

        // The spooler calls block without a timeout of their own, so they run on a worker and the
        // print thread waits for them only so long.
        Task job = Task.Run(() => Write(printerName, payload, docName));
        if (!job.Wait(wait))
            throw new TimeoutException($"The Windows queue '{printerName}' did not take the job within {wait} ms.");
    }

    private static void Write(string printerName, byte[] payload, string docName)
    {
        if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The Windows queue '{printerName}' could not be opened.");
        try
        {
            var document = new DocInfo1 { DocName = docName, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, document) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"The Windows queue '{printerName}' refused a RAW job.");
            try
            {
                if (!StartPagePrinter(printer))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"The Windows queue '{printerName}' refused a page.");
                IntPtr bytes = Marshal.AllocHGlobal(payload.Length);
                try
                {
                    Marshal.Copy(payload, 0, bytes, payload.Length);
                    // A short write means the port took part of the job only; it is reported, not retried.
                    if (!WritePrinter(printer, bytes, payload.Length, out int written) || written != payload.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error(),
                            $"The Windows queue '{printerName}' took {written} of {payload.Length} bytes.");
                }
                finally
                {
                    Marshal.FreeHGlobal(bytes);
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocName = string.Empty;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = string.Empty;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool GetPrinter(IntPtr printer, int level, IntPtr buffer, int size, out int needed);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);
}
