using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Printing.Classes.Print.Network;

/// <summary>
/// What the Windows spooler knows of a printer: the port its jobs leave by and the driver that
/// renders them.
/// </summary>
internal static class WindowsPrinterPorts
{
    /// <summary>Where the Standard TCP/IP port monitor keeps each port's address, number and protocol.</summary>
    private const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
    /// <summary>The monitor's protocol value for RAW; 2 is LPR, which is no raw socket.</summary>
    private const int RawProtocol = 1;
    /// <summary>Words that mark a document writer whatever the pattern list holds.</summary>
    private static readonly string[] PdfMarkers = { "PDF", "XPS" };

    /// <summary>
    /// True when the printer has no hardware behind it. The patterns are matched inside its driver
    /// and port names (the host's view); with <paramref name="preferVirtualWriterHostView"/> off
    /// the printer's own name counts too. A printer the spooler does not know is judged by its name.
    /// </summary>
    public static bool IsVirtualWriter(string printerName, bool includePdfMarkers = true, bool preferVirtualWriterHostView = true)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return false;

        string described = !TryReadPrinter(printerName, out var port, out var driver)
            ? printerName
            : preferVirtualWriterHostView ? driver + " " + port : printerName + " " + driver + " " + port;
        var patterns = PrintPreferences.SplitPatterns(PrintPreferences.VirtualWriterPatterns);
        if (includePdfMarkers) patterns = patterns.Concat(PdfMarkers);
        return patterns.Any(pattern => described.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// The address and port a printer's Standard TCP/IP port sends RAW to. An LPR port, a USB port
    /// or a printer the spooler does not know gives none.
    /// </summary>
    public static bool TryGetRawEndpoint(string printerName, out IPEndPoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(printerName) || !TryReadPrinter(printerName, out var ports, out _)) return false;
        // A pooled printer lists several ports; the first is taken.
        string port = ports.Split(',')[0].Trim();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(TcpPortsKey + port);
            if (key != null)
            {
                if (Convert.ToInt32(key.GetValue("Protocol", 0)) != RawProtocol) return false;
                string host = key.GetValue("IPAddress") as string is { Length: > 0 } address ? address : key.GetValue("HostName") as string ?? string.Empty;
                IPAddress? ip = IPAddress.TryParse(host, out var parsed) ? parsed
                    : host.Length > 0 ? Dns.GetHostAddresses(host).FirstOrDefault() : null;
                if (ip == null) return false;
                endpoint = new IPEndPoint(ip, Convert.ToInt32(key.GetValue("PortNumber", PrintPreferences.DefaultPort)));
                return true;
            }
        }
        catch
        {
            return false;
        }

        // A port the monitor does not list may still be named after its address, "IP_192.168.1.50".
        return PrintPreferences.TryParseEndpoint(port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? port[3..] : port, out endpoint);
    }

    private static bool TryReadPrinter(string printerName, out string port, out string driver)
    {
        port = driver = string.Empty;
        try
        {
            if (!RawSpoolerPrinter.OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero)) return false;
            try
            {
                RawSpoolerPrinter.GetPrinter(printer, 2, IntPtr.Zero, 0, out int needed);
                if (needed <= 0) return false;
                IntPtr info = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!RawSpoolerPrinter.GetPrinter(printer, 2, info, needed, out _)) return false;
                    // PRINTER_INFO_2 opens with the server, printer, share, port and driver names, in that order.
                    port = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 3 * IntPtr.Size)) ?? string.Empty;
                    driver = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 4 * IntPtr.Size)) ?? string.Empty;
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(info);
                }
            }
            finally
            {
                RawSpoolerPrinter.ClosePrinter(printer);
            }
        }
        catch
        {
            // No spooler answers here (not Windows), so the printer is unknown to this host.
            return false;
        }
    }
}
