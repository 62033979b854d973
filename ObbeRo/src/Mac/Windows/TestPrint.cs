/*
 * Shows a horizontal row that lists CUPS print queues in a combo box and sends a test page to the
 * chosen queue. The queue list is built on a worker thread and posted back to the UI thread, which
 * fills the box or reveals a hint when there are none. Print stays disabled until a queue is
 * selected. On click, the caller's current settings are read through the delegate, any rule errors
 * stop the send, and otherwise the target is resolved and printed off the UI thread, with the
 * outcome reported in a dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ObbeRo.Core.Printing;
using ObbeRo.Mac.Printing;
using System.Threading.Tasks;

namespace ObbeRo.Mac.Windows;

// Choose a printer among CUPS' queues and send a test page to it.
internal sealed class TestPrint : StackPanel
{
    public sealed record Settings(bool Network, bool Usb, string Rules, string Route);

    private sealed record Choice(string Label, string Printer)
    {
        public override string ToString() => Label;
    }

    private readonly Window owner;
    /// <summary>
    /// Called at each click rather than once, so a test page uses the settings as they stand at
    /// that moment.
    /// </summary>
    private readonly Func<Settings> settings;
    public TextBlock Detail { get; }
    private readonly ComboBox printer = new() { Width = 220 };
    private readonly Button print = Form.WhiteButton("Print");

    public TestPrint(Window owner, Func<Settings> settings, string hint = "")
    {
        Detail = Form.Detail(hint);
        // Hidden when there is no hint; ShowChoices can reveal it later with its own text.
        Detail.IsVisible = hint.Length > 0;
        this.owner = owner;
        this.settings = settings;

        Orientation = Orientation.Horizontal;
        Spacing = 8;
        printer.PlaceholderText = "Finding printers…";
        printer.IsEnabled = false;
        printer.SelectionChanged += (_, _) => print.IsEnabled = printer.SelectedItem is not null;
        print.IsEnabled = false;
        print.Click += async (_, _) => await Send();

        Children.Add(printer);
        Children.Add(print);

        // Off the UI thread: listing the queues can block.
        Task.Run(Choices).ContinueWith(found =>
            Dispatcher.UIThread.Post(() => ShowChoices(found.Result)));
    }

    private void ShowChoices(List<Choice> choices)
    {
        printer.ItemsSource = choices;
        printer.PlaceholderText = choices.Count == 0 ? "No printers found" : "Choose a printer";
        printer.IsEnabled = choices.Count > 0;
        if (choices.Count == 0)
        {
            Detail.Text = "Add one in System Settings, Printers & Scanners";
            Detail.IsVisible = true;
        }
    }

    // CUPS' system queues; a description shared by several queues is told
    // apart by the queue name.
    private static List<Choice> Choices()
    {
        IReadOnlyList<CupsPrinters.Queue> queues;
        try { queues = MacServices.Cups.Queues(); }
        catch (Exception) { return []; }
        // For example, two queues both described "Laser" and named left and right become "Laser
        // (left)" and "Laser (right)"; a unique description stays bare.
        return queues.Select(q => queues.Count(other => other.Description == q.Description) > 1
            ? new Choice($"{q.Description} ({q.Name})", q.Name)
            : new Choice(q.Description, q.Name)).ToList();
    }

    private async Task Send()
    {
        if (printer.SelectedItem is not Choice chosen) return;
        var current = settings();
        // The list pattern matches when there is at least one error.
        if (PrintConfiguration.FindRuleErrors(current.Rules).ToList() is [_, ..] errors)
        {
            await MessageDialog.Tell(owner, "A rule cannot be read", string.Join("\n", errors));
            return;
        }
        var target = MacServices.Printers.ResolveTarget(chosen.Printer, current.Network, current.Usb, current.Rules, current.Route);
        try
        {
            // Printing may block, so it runs on a worker; its exception surfaces at this await and
            // reaches the catch.
            await Task.Run(() => MacServices.PrintHost.PrintTestPage(target));
            await MessageDialog.Tell(owner, "Test page sent", $"Sent to {target.Describe()}.");
        }
        catch (Exception ex) { await MessageDialog.Tell(owner, "The test page did not print", ex.Message); }
    }
}
