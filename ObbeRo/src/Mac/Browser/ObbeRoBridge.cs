using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Threading;
using Newtonsoft.Json;
using ObbeRo.Core.Models;
using ObbeRo.Core.Printing;
using ObbeRo.Mac.Windows;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// The object the page calls into. Calls that show a window run on the UI
/// thread.
/// </summary>
public sealed class ObbeRoBridge
{
    private readonly MainWindow window;

    internal ObbeRoBridge(MainWindow window)
    {
        this.window = window;
    }

    public string GetVersion() => App.Version;

    public string GetIPAddress()
    {
        // Connecting a datagram socket sends nothing; it only picks the local
        // address that would be used.
        using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
        // Port and address only choose a route; with no route to that address Connect throws and
        // the exception reaches the page.
        socket.Connect("8.8.8.8", 65530);
        IPEndPoint endPoint = (IPEndPoint)socket.LocalEndPoint!;
        return endPoint.Address.ToString();
    }

    public string GetWorkStation() => MacSettings.WorkStation;

    /// <summary>
    /// This platform has no menu strip; the call is accepted and reports success.
    /// </summary>
    public bool HideMenuStrip() => true;

    /// <summary>
    /// See <see cref="HideMenuStrip"/>.
    /// </summary>
    public bool ShowMenuStrip() => true;

    /// <summary>
    /// This platform has no toolstrip, so the colors are accepted and ignored.
    /// </summary>
    public bool ToolStripBG(int r, int g, int b) => true;

    /// <summary>
    /// See <see cref="ToolStripBG"/>.
    /// </summary>
    public bool ToolStripColor(int r, int g, int b) => true;

    public Task<bool> Confirm(string text)
    {
        return OnUiThread(() => MessageDialog.Ask(window, "Confirmation", text, "OK", "Cancel", false));
    }

    public Task<bool> Warning(string text)
    {
        return OnUiThread(() => MessageDialog.Tell(window, "Warning", text));
    }

    public Task<bool> Error(string text)
    {
        return OnUiThread(() => MessageDialog.Tell(window, "Error", text));
    }

    public async Task<bool> PrintOrderJson(string jsonString)
    {
        try
        {
            // A json "null" yields null, and the null-forgiving operator passes it on to
            // PrintOrder, whose exception is then reported like any other.
            OrderPrint? order = JsonConvert.DeserializeObject<OrderPrint>(jsonString);
            await MacServices.PrintHost.PrintOrder(order!);
            return true;
        }
        catch (Exception ex)
        {
            await ReportPrintFailure(ex);
            return false;
        }
    }

    public async Task<bool> PrintBillJson(string jsonString)
    {
        // An empty string is refused before deserializing, with its own message.
        if (string.IsNullOrEmpty(jsonString))
        {
            await OnUiThread(() => MessageDialog.Tell(window, "Error Printing", "Invalid Print Request"));
            return false;
        }

        BillPrint? bill;
        try
        {
            bill = JsonConvert.DeserializeObject<BillPrint>(jsonString);
            await MacServices.PrintHost.PrintBill(bill!);
        }
        catch (Exception ex)
        {
            await ReportPrintFailure(ex);
            return false;
        }

        // The receipt is printed by now; a drawer that does not open is
        // reported on its own.
        if (bill!.OpenCashDrawer && !MacServices.PrintHost.OpenCashDrawer(bill.PrinterName))
        {
            ProblemReport.Send("print", $"printer={bill.PrinterName} | receipt printed, cash drawer did not open");
            await OnUiThread(() => MessageDialog.Tell(window, "Cash Drawer",
                "The receipt printed, but the cash drawer did not open."));
        }
        return true;
    }

    /// <summary>
    /// Unlike PrintBillJson, no dialog or report is made; the page sees only the false.
    /// </summary>
    public bool OpenCashDrawer(string printerName) =>
        MacServices.PrintHost.OpenCashDrawer(printerName);

    public string[] GetInstalledPrinters()
    {
        try
        {
            // Only descriptions are returned, so the page's printer name is a description, not a
            // queue name.
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(MacServices.Cups.Queues(), queue => queue.Description));
        }
        catch (Exception ex)
        {
            // An empty array means either no printers or a failure; only the diagnostic tells them
            // apart.
            ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | printers could not be listed | {ex.Message}");
            return Array.Empty<string>();
        }
    }

    public Task<bool> ShowDevTools()
    {
        return OnUiThread(() =>
        {
            window.Browser.ShowDeveloperTools();
            return Task.FromResult(true);
        });
    }

    public Task<PdfResult> PrintToPdf(string data, string fileName)
    {
        return OnUiThread(() => PdfWindow.Save(window, data, fileName));
    }

    public Task<bool> PrintPreview(string html, string title)
    {
        return OnUiThread(() => ObbeRo.Mac.Windows.PrintPreview.Open(window, html, title));
    }

    public bool Console(string cmd)
    {
        System.Console.WriteLine(cmd);
        return true;
    }

    /// <summary>
    /// A failure that names its cause is shown; anything else says only the
    /// request failed, with the detail kept in the report.
    /// </summary>
    private Task<bool> ReportPrintFailure(Exception ex)
    {
        // Only these three exception types show their own message; any other shows a fixed text,
        // so internal details are not shown to the user.
        bool explained = ex is InvalidOperationException ||
            ex is System.IO.IOException || ex is TimeoutException;
        ProblemReport.Send("print", ex.ToString());
        return OnUiThread(() => MessageDialog.Tell(
            window, "Error Printing", explained ? ex.Message : "Print Request Failed"));
    }

    private static Task<T> OnUiThread<T>(Func<Task<T>> work) => Dispatcher.UIThread.InvokeAsync(work);

    /// <summary>
    /// Runs a page call off the UI thread, for GARNOTIA pages only. When the call
    /// returns a task, that task is awaited and its result returned.
    /// </summary>
    internal static async Task<object?> CallOffTheUiThread(Func<object> nativeMethod, string pageAddress)
    {
        // The address check comes before any work, so a foreign page's call never runs the method.
        if (!Core.Browser.MasterUri.ReceivesIdentity(pageAddress))
            throw new InvalidOperationException("GARNOTIA only answers GARNOTIA pages.");

        object? result = await Task.Run(nativeMethod);
        // A returned Task is awaited so the page gets its value, not the task object.
        return result is Task task ? await AwaitTask(task) : result;
    }

    private static async Task<object?> AwaitTask(Task task)
    {
        await task;
        // A plain Task has no Result property and yields null; Task<T> yields its value through
        // reflection.
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }
}

/// <summary>
/// The answer to the page's PrintToPdf call.
/// </summary>
public sealed class PdfResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
}
