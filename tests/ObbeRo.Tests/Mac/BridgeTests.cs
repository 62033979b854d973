/*
 * Drives the Mac app's ObbeRoBridge against a real MainWindow on Avalonia's headless platform. A
 * printer rule points "Bar" at a TcpListener on loopback, so each bill, kitchen ticket or drawer
 * pulse arrives as the raw bytes the bridge sent. MacServices settings are shared, so Printer()
 * sets the rule again before every send.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Newtonsoft.Json;
using ObbeRo.Core.Models;
using ObbeRo.Mac;
using ObbeRo.Mac.Browser;
using ObbeRo.Mac.Windows;

using Xunit;

namespace ObbeRo.Tests.Mac;

// One collection: the Mac app's services are shared by every window.
[Collection("Mac app")]
public class BridgeTests
{
    /// <summary>A printer rule that points "Bar" at a listener on loopback; the bytes it is sent.</summary>
    private static (TcpListener Listener, Task<byte[]> Received) Printer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Network printing is switched on because the rule below sends "Bar" to an address.
        MacServices.Printers.NetworkPrintingEnabled = true;
        MacServices.Printers.PrinterRules = $"Bar = 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port} chunk=4096 delay=0";
        return (listener, Task.Run(() =>
        {
            // One connection is accepted and read until the sender closes it, so the bytes are the
            // whole job. The 30-second WaitAsync turns a job that never arrives into a test
            // failure instead of a hang.
            using var client = listener.AcceptTcpClient();
            using var bytes = new MemoryStream();
            client.GetStream().CopyTo(bytes);
            return bytes.ToArray();
        }).WaitAsync(TimeSpan.FromSeconds(30)));
    }

    private static ObbeRoBridge Bridge(out MainWindow window)
    {
        window = new MainWindow();
        // The window is shown so that dialogs raised by the bridge have an owner to open over.
        window.Show();
        return new ObbeRoBridge(window);
    }

    private static readonly Company Shop = new() { Name = "Corner Cafe", Address = "1 Main Street", TIN = "100200300" };

    [AvaloniaFact]
    public async Task BillsAndKitchenTicketsReachTheRulePrinterAsAnEscposRaster()
    {
        var bridge = Bridge(out _);
        var bill = new BillPrint
        {
            ID = 42, PrinterName = "Bar", Company = Shop, Date = "01/02/2026 10:00:00", Total = 1500, AmoundPaid = 1500,
            BillItems = [new BillItem { Name = "Coffee", Price = 1500, Quantity = 1, LineTotal = 1500, TaxTypeCode = "B" }],
        };
        var order = new OrderPrint
        {
            ID = 7, PrinterName = "Bar", Company = Shop, TableName = "Table 3",
            OrderItems = [new OrderItem { KitchenName = "Omelette", Quantity = 2, Price = 800, LineTotal = 1600 }],
        };

        // Each print gets a fresh listener and rule, because a listener here serves a single
        // connection.
        foreach (var print in new Func<Task<bool>>[]
                 {
                     () => bridge.PrintBillJson(JsonConvert.SerializeObject(bill)),
                     () => bridge.PrintOrderJson(JsonConvert.SerializeObject(order)),
                 })
        {
            var (listener, received) = Printer();
            using (listener)
            {
                Assert.True(await print());
                var bytes = await received;
                // The job begins with ESC @, which initializes the printer, followed by GS v 0,
                // the raster bit-image command.
                Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30 }, bytes[..5]);
                // The job ends with GS V 66 0, the ESC/POS feed-and-cut command.
                Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, bytes[^4..]);
            }
        }
    }

    [AvaloniaFact]
    public async Task AnEmptyBillRequestIsRefusedWithItsOwnMessage()
    {
        var bridge = Bridge(out var window);
        // The answer is awaited only after the refusal dialog has been read and closed.
        var answer = bridge.PrintBillJson(string.Empty);
        var (dialog, text) = MacTestApp.Dialog(window);
        Assert.Contains("Invalid Print Request", text);
        dialog.Close();
        Assert.False(await answer);
    }

    [AvaloniaFact]
    public async Task TheCashDrawerOpensOnlyOnADirectPrinter()
    {
        var bridge = Bridge(out _);
        var (listener, received) = Printer();
        using (listener)
        {
            Assert.True(bridge.OpenCashDrawer("Bar"));
            // This is the ESC/POS drawer kick ESC p: pin 0, with on and off times 25 and 250.
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, await received);
            // "Office Laser" has no rule or socket, so no drawer pulse can be sent and the call
            // returns false.
            Assert.False(bridge.OpenCashDrawer("Office Laser"));
        }
    }
}
