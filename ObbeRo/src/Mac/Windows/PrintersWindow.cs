/*
 * Edits the shared printer configuration from MacServices.Printers: the default route, the
 * per-printer rules, the roll and timing numbers, and where full-page receipts are saved as PDF
 * files. The constructor copies each setting into a control. It then takes a snapshot of all
 * control values so that Form.AskBeforeDiscarding can ask before the window closes with unsaved
 * changes. Save checks the rules and every number box first and writes to the configuration only
 * if all checks pass. It then refreshes the snapshot and closes. The test-print control reads the
 * unsaved rules text and the selected route each time it runs.
 */
using System.Globalization;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObbeRo.Core.Printing;

namespace ObbeRo.Mac.Windows;

/// <summary>
/// Direct printing: where each printer's receipts go, how full pages are drawn, and which queues
/// count as virtual file writers.
/// </summary>
internal sealed class PrintersWindow : Window
{
	/// <summary>
	/// Value is what gets stored in DefaultRoute, and Label is what the combo box shows. The combo
	/// box index equals the array index, so SelectedRoute depends on this order.
	/// </summary>
	private static readonly (string Value, string Label)[] Routes =
	[
		("legacy", "Use the printer's own driver"),
		("socket", "Socket, found from the queue's own address"),
		("raw", "ESC/POS through the queue"),
		("auto", "Socket if it has one, otherwise through the queue"),
	];

	private readonly PrintConfiguration config;
	private readonly ComboBox route;
	private readonly TextBox rules;
	private readonly TextBox width;
	private readonly TextBox chunk;
	private readonly TextBox delay;
	private readonly TextBox spoolerTimeout;
	private readonly TextBox drawerTimeout;
	private readonly TextBox virtualWriters;
	private readonly ToggleSwitch fullPagePdf;
	private readonly TextBox pdfFolder;

	/// <summary>
	/// Holds the snapshot taken at open or at the last save. A different current snapshot counts as
	/// unsaved changes.
	/// </summary>
	private string saved;

	public PrintersWindow(bool network, bool usb)
	{
		config = MacServices.Printers;
		Title = "Direct Printing";
		Width = 680;
		Height = 760;
		Background = Form.PageBackground;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		// FindIndex returns -1 when the stored route matches no Value. Math.Max turns that into 0,
		// so an unknown route shows as the first entry.
		route = new ComboBox { Width = 300, ItemsSource = Routes.Select(r => r.Label).ToList(), SelectedIndex = Math.Max(0, Array.FindIndex(Routes, r => r.Value == config.DefaultRoute)) };
		rules = new TextBox { AcceptsReturn = true, Height = 120, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Menlo"), FontSize = 12 };
		width = Number();
		chunk = Number();
		delay = Number();
		spoolerTimeout = Number();
		drawerTimeout = Number();
		virtualWriters = new TextBox { TextWrapping = TextWrapping.Wrap };
		fullPagePdf = Form.Switch("Save full-page receipts as files");
		pdfFolder = new TextBox { Width = 300, VerticalContentAlignment = VerticalAlignment.Center };

		rules.Text = config.PrinterRules;
		// The numbers are written in invariant culture so that Save can parse them back with
		// NumberStyles.None.
		width.Text = Text(config.NetworkPaperWidthDots);
		chunk.Text = Text(config.NetworkChunkSize);
		delay.Text = Text(config.NetworkChunkDelayMs);
		spoolerTimeout.Text = Text(config.SpoolerTimeoutMs);
		drawerTimeout.Text = Text(config.DrawerTimeoutMs);
		virtualWriters.Text = config.VirtualWriterPatterns;
		fullPagePdf.IsChecked = config.FullPageToPdfFile;
		pdfFolder.Text = config.FullPagePdfFolder;
		// The watermark shows the folder that ResolveFullPagePdfFolder returns. It is visible only
		// while the box is empty.
		pdfFolder.Watermark = config.ResolveFullPagePdfFolder();

		Button restore = Form.WhiteButton("Restore Default List");
		restore.HorizontalAlignment = HorizontalAlignment.Right;
		// This only refills the text box. The configuration changes only when Save runs.
		restore.Click += (_, _) => virtualWriters.Text = config.DefaultVirtualWriterPatterns;

		// The settings lambda runs when a test print starts, so the test uses the rules and route
		// as they are currently shown, not the saved ones.
		var preview = new TestPrint(this,
			() => new TestPrint.Settings(network, usb,
				rules.Text ?? string.Empty,
				SelectedRoute()),
			"Uses the rules above, before they are saved");

		Button cancel = Form.WhiteButton("Cancel");
		cancel.IsCancel = true;
		cancel.Click += (_, _) => Close();

		Button save = Form.MainButton("Save Rules");
		save.Click += async (_, _) => await Save();

		Content = Form.Sheet(null,
			Form.Groups(
			Form.Group("Printer rules", new Control[]
			{
				Form.StackedRow("Rules, one per line", rules),
				Form.Row("Printers no rule names", route),
				Form.Row("Try the rules on", preview, preview.Detail),
			},
				"A rule reads  <printer> = <route> [width=576] [chunk=1024] [delay=20]. The route is an address (192.168.1.50 or 192.168.1.50:9100), raw, off or auto. Name a printer by its CUPS queue name or by the name System Settings shows. Lines starting with # are ignored."),
			Form.Group("Receipt roll and timing", new Control[]
			{
				Form.Row("Roll width (dots)", width, Form.Detail("576 for an 80 mm roll, 384 for 58 mm")),
				Form.Row("Chunk size (bytes)", chunk),
				Form.Row("Delay between chunks (ms)", delay),
				Form.Row("Queue timeout (ms)", spoolerTimeout),
				Form.Row("Cash drawer timeout (ms)", drawerTimeout),
			}),
			Form.Group("Receipts as PDF files", new Control[]
			{
				Form.Row("Save full-page receipts as files", fullPagePdf),
				Form.Row("PDF folder", pdfFolder),
				Form.StackedRow("PDF writers (names, comma-separated)",
					new StackPanel { Spacing = 8, Children = { virtualWriters, restore } }),
			},
				"To save receipts as PDF files, set the bill printer in the POS to \"Save as PDF\" (or keep \"Microsoft Print to PDF\" from a Windows till).")),
			Form.Footer(null, cancel, save));

		// The snapshot is taken after every control is filled, so a window that was just opened
		// counts as unchanged.
		saved = Snapshot();
		Form.AskBeforeDiscarding(this, () => Snapshot() != saved);
	}

	private async Task Save()
	{
		// Null text counts as empty. Any rule error stops the save before a single setting is
		// written.
		List<string> errors = PrintConfiguration.FindRuleErrors(rules.Text ?? string.Empty).ToList();
		if (errors.Count > 0)
		{
			await MessageDialog.Tell(this, "A rule cannot be read", string.Join("\n", errors));
			return;
		}

		foreach ((TextBox box, string label) in new[]
		{
			(width, "Roll width"), (chunk, "Chunk size"), (delay, "Delay between chunks"),
			(spoolerTimeout, "Queue timeout"), (drawerTimeout, "Cash drawer timeout"),
		})
		{
			// NumberStyles.None accepts digits only, so "1,024", " 20", "-5" and an empty box all
			// fail, as do values above int.MaxValue. Checking every box before writing anything is
			// what lets Read below parse without failing.
			if (!int.TryParse(box.Text, NumberStyles.None, CultureInfo.InvariantCulture, out _))
			{
				await MessageDialog.Tell(this, $"{label} must be a whole number", "Use digits only, with no commas or spaces.");
				box.Focus();
				return;
			}
		}

		// Every write happens here, after all checks have passed, so a rejected save leaves the
		// configuration exactly as it was.
		config.DefaultRoute = SelectedRoute();
		config.PrinterRules = rules.Text ?? string.Empty;
		config.NetworkPaperWidthDots = Read(width);
		config.NetworkChunkSize = Read(chunk);
		config.NetworkChunkDelayMs = Read(delay);
		config.SpoolerTimeoutMs = Read(spoolerTimeout);
		config.DrawerTimeoutMs = Read(drawerTimeout);
		config.VirtualWriterPatterns = virtualWriters.Text ?? string.Empty;
		// A null IsChecked value is saved as off.
		config.FullPageToPdfFile = fullPagePdf.IsChecked ?? false;
		config.FullPagePdfFolder = pdfFolder.Text ?? string.Empty;

		// The snapshot is updated before Close so that the discard prompt finds nothing unsaved
		// and does not ask.
		saved = Snapshot();
		Close();
	}

	private string Snapshot() => string.Join("\u0001",
		route.SelectedIndex, rules.Text, width.Text, chunk.Text, delay.Text,
		spoolerTimeout.Text, drawerTimeout.Text, virtualWriters.Text, fullPagePdf.IsChecked, pdfFolder.Text);

	/// <summary>
	/// Math.Max maps a missing selection (-1) to the first route.
	/// </summary>
	private string SelectedRoute() => Routes[Math.Max(0, route.SelectedIndex)].Value;

	private static TextBox Number() => new TextBox { Width = 120, VerticalContentAlignment = VerticalAlignment.Center };

	private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// int.Parse here would throw on any text that Save has not already checked, so this must run
	/// only after that validation.
	/// </summary>
	private static int Read(TextBox box) => int.Parse(box.Text!, NumberStyles.None, CultureInfo.InvariantCulture);
}
