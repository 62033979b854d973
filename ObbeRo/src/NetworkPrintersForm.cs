/*
 * Shows a dialog for editing the direct-printing preferences held in PrintPreferences, and for
 * sending a test page to one named printer. The constructor builds four scrolling tabs and a fixed
 * footer, copies the stored preferences into the controls, and only then attaches change handlers,
 * so loading does not fire them. Edits stay in the controls until Save validates the rule text,
 * writes each value back and reloads. The footer's routing preview and the test button resolve a
 * printer against the unsaved form values through PrintPreferences.ResolveTarget. RouteChoice
 * pairs each stored route string with the caption shown in the default-route list.
 */
using System.Globalization;
using ObbeRo.Core.Printing;
using Printing.Classes;
using Printing.Classes.Print;

namespace ObbeRo
{
	public class NetworkPrintersForm : GARNOTIAForm
	{
		private readonly CheckBox enabledCheckbox = new();
		private readonly CheckBox usbRawCheckbox = new();
		private readonly TextBox printersBox = new();
		private readonly TextBox widthBox = new();
		private readonly TextBox chunkSizeBox = new();
		private readonly TextBox chunkDelayBox = new();
		/// <summary>
		/// Holds the four shared RouteChoice instances. Their ToString supplies the visible
		/// caption, and SelectedRoute reads back their Value.
		/// </summary>
		private readonly ComboBox defaultRouteCombo = new();
		/// <summary>
		/// Lives in the footer's second row rather than on a tab, so it stays visible whichever tab
		/// is open.
		/// </summary>
		private readonly Label routingPreview = new();
		private readonly TextBox paperHeightBox = new();
		private readonly TextBox spoolerTimeoutBox = new();
		private readonly TextBox drawerTimeoutBox = new();
		private readonly TextBox virtualWritersBox = new();
		private readonly Label rulesStatus = new();
		private readonly CheckBox fitPaperCheckbox = new();
		private readonly CheckBox fullPagePdfCheckbox = new();
		private readonly TextBox fullPagePdfFolderBox = new();
		/// <summary>
		/// An editable drop-down: installed printers are offered, but any typed name is accepted,
		/// and the typed text is what the preview and the test read.
		/// </summary>
		private readonly ComboBox testPrinterBox = new();
		private readonly Button testButton = new();

		public NetworkPrintersForm()
		{
			Text = "Direct Printing";
			Font = new Font("Segoe UI", 9F, FontStyle.Regular);
			MaximizeBox = false;
			MinimizeBox = false;
			AutoScaleMode = AutoScaleMode.Dpi;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimumSize = new Size(720, 520);
			// The requested 1000x700 is clamped to the screen under the cursor. For example, a
			// 1366x728 working area gives min(1000, max(640, 1286)) = 1000 wide and min(700,
			// max(480, 648)) = 648 high.
			ClientSize = PreferredStartSize(1000, 700);

			BuildLayout();
			// LoadSettings fills the controls before HookLiveUpdates attaches handlers, so the
			// initial values trigger nothing. HookLiveUpdates then computes the status line and
			// the preview once itself.
			LoadSettings();
			HookLiveUpdates();
		}

		private static Size PreferredStartSize(int width, int height)
		{
			try
			{
				var area = Screen.FromPoint(Cursor.Position).WorkingArea;
				// Leaves an 80-pixel margin inside the working area but never goes below 640x480,
				// so on a very small screen the window can still exceed it.
				return new Size(Math.Min(width, Math.Max(640, area.Width - 80)),
					Math.Min(height, Math.Max(480, area.Height - 80)));
			}
			catch
			{
				// If reading the screen or cursor throws, the requested size is used unclamped.
				return new Size(width, height);
			}
		}

		private void BuildLayout()
		{
			// A window nobody can scroll turns into a row of word-wrapped labels
			// the moment one group runs long, so the form is split into tabs and
			// each one scrolls. Testing is not a setting, so its button lives in a
			// footer that stays put while the tabs move.
			var tabs = new TabControl
			{
				Dock = DockStyle.Fill,
				Padding = new Point(12, 6),
			};
			tabs.TabPages.Add(BuildPrintersTab());
			tabs.TabPages.Add(BuildPaperTab());
			tabs.TabPages.Add(BuildAdvancedTab());
			tabs.TabPages.Add(BuildSavedPdfTab());

			Controls.Add(tabs);
			Controls.Add(BuildFooter());
			// Docking is laid out from the back of the z-order forward. Bringing the Fill-docked
			// tabs to the front makes them lay out after the bottom-docked footer, so they take
			// only the space the footer leaves.
			tabs.BringToFront();
		}

		private TabPage BuildPrintersTab()
		{
			var layout = NewTabLayout();

			var intro = NewHint(
				"Sends receipts as ESC/POS that GARNOTIA draws itself. Nothing leaves the Windows\r\n" +
				"spooler unless something here says so.");
			intro.Margin = new Padding(3, 3, 3, 10);
			AddFullWidthRow(layout, intro);

			enabledCheckbox.Text = "Network printers - send over the printer's own socket";
			enabledCheckbox.AutoSize = true;
			AddFullWidthRow(layout, enabledCheckbox);

			usbRawCheckbox.Text = "Every other printer - send as RAW through its Windows queue";
			usbRawCheckbox.AutoSize = true;
			usbRawCheckbox.Margin = new Padding(3, 3, 3, 8);
			AddFullWidthRow(layout, usbRawCheckbox);

			defaultRouteCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			defaultRouteCombo.Width = 250;
			// LoadSettings selects an entry by assigning the instance RouteChoice.For returns,
			// which matches because these exact static instances are the items.
			defaultRouteCombo.Items.AddRange(new object[]
			{
				RouteChoice.Legacy, RouteChoice.Socket, RouteChoice.Raw, RouteChoice.Auto,
			});
			AddFieldRow(layout, "Printers with no rule", defaultRouteCombo,
				NewHint("Discovery cannot tell a laser from a till"));

			var rulesHeading = NewLabel("Rules - one line per printer, and a rule always wins");
			rulesHeading.Margin = new Padding(3, 12, 3, 3);
			AddFullWidthRow(layout, rulesHeading);

			printersBox.Multiline = true;
			printersBox.ScrollBars = ScrollBars.Both;
			printersBox.Font = new Font("Consolas", 9.5F);
			// No wrapping keeps each rule on one visual line, matching the one-line-per-printer
			// format, and long lines scroll horizontally instead.
			printersBox.WordWrap = false;
			printersBox.Dock = DockStyle.Fill;
			printersBox.Margin = new Padding(3, 3, 3, 6);
			// This is the only Percent row on this tab, so the rule editor takes whatever height
			// the auto-sized rows leave.
			AddGrowingRow(layout, printersBox);

			rulesStatus.AutoSize = true;
			rulesStatus.Margin = new Padding(3, 2, 3, 2);
			AddFullWidthRow(layout, rulesStatus);

			var syntax = NewHint(
				"name = <address | raw | off | auto>  [width=dots] [chunk=bytes] [delay=ms]\r\n" +
				"    Kitchen=192.168.1.50 delay=40        Bar=raw width=384        Office=off");
			syntax.Font = new Font("Consolas", 8.5F);
			AddFullWidthRow(layout, syntax);

			var page = NewTabPage("Printers");
			page.Controls.Add(layout);
			return page;
		}

		private TabPage BuildPaperTab()
		{
			var layout = NewTabLayout();

			var intro = NewHint("Defaults for every printer. A rule may override width, chunk and delay per printer.");
			intro.Margin = new Padding(3, 3, 3, 10);
			AddFullWidthRow(layout, intro);

			widthBox.Width = 80;
			chunkSizeBox.Width = 80;
			chunkDelayBox.Width = 80;
			paperHeightBox.Width = 80;
			spoolerTimeoutBox.Width = 80;
			drawerTimeoutBox.Width = 80;

			AddFieldRow(layout, "Paper width (dots)", widthBox, NewHint("576 = 80mm roll, 384 = 58mm"));
			AddFieldRow(layout, "Chunk size (bytes)", chunkSizeBox, NewHint("Network only - smaller is gentler"));
			AddFieldRow(layout, "Delay between chunks (ms)", chunkDelayBox, NewHint("Network only - raise until clean"));
			AddFieldRow(layout, "Receipt max length (1/100 in)", paperHeightBox, NewHint("3000 is 30in; blank tail is trimmed"));
			AddFieldRow(layout, "Queue timeout (ms)", spoolerTimeoutBox, NewHint("Before a RAW job is called failed"));
			AddFieldRow(layout, "Drawer timeout (ms)", drawerTimeoutBox, NewHint("Shorter - the till waits on this one"));

			fitPaperCheckbox.Text = "Fit paper height to POS Receipt Max Height on spooler printers";
			fitPaperCheckbox.AutoSize = true;
			fitPaperCheckbox.Margin = new Padding(3, 14, 3, 3);
			AddFullWidthRow(layout, fitPaperCheckbox);

			var fitNote = NewHint(
				"Off by default. Drivers usually default to a 297mm page for a receipt a few\r\n" +
				"centimetres long, and the blank remainder is still rasterised and sent.");
			fitNote.Margin = new Padding(23, 3, 3, 3);
			AddFullWidthRow(layout, fitNote);

			AddSpacerRow(layout);

			var page = NewTabPage("Paper and pacing");
			page.Controls.Add(layout);
			return page;
		}

		private TabPage BuildAdvancedTab()
		{
			var layout = NewTabLayout();

			AddFullWidthRow(layout, NewLabel("Never route these automatically"));

			var intro = NewHint(
				"Matched inside a driver or port name, comma separated. Stops a PDF writer being\r\n" +
				"handed receipt raster when it happens to be the default printer. Editable because\r\n" +
				"the list is open ended - a writer nobody has heard of yet is a word here rather\r\n" +
				"than a release. A rule naming the printer still overrides it.");
			intro.Margin = new Padding(3, 3, 3, 8);
			AddFullWidthRow(layout, intro);

			virtualWritersBox.Multiline = true;
			virtualWritersBox.ScrollBars = ScrollBars.Vertical;
			virtualWritersBox.Font = new Font("Consolas", 9.5F);
			virtualWritersBox.Dock = DockStyle.Fill;
			virtualWritersBox.Margin = new Padding(3, 3, 3, 6);
			// This is the tab's only Percent row, so the pattern list stretches and the restore
			// button stays directly under it.
			AddGrowingRow(layout, virtualWritersBox);

			var restoreDefaults = NewDialogButton("Restore defaults");
			// Left anchored: a button is not a field to span the row.
			restoreDefaults.Anchor = AnchorStyles.Left;
			restoreDefaults.Margin = new Padding(3, 3, 3, 3);
			restoreDefaults.Click += (sender, e) =>
			{
				// This only replaces the box contents; nothing is stored until Save writes the box
				// to VirtualWriterPatterns.
				virtualWritersBox.Text = "Print To PDF,XPS Document Writer,OneNote,Shared Fax,Virtual Print,Adobe PDF,CutePDF,PDF24,Bullzip,doPDF,PDFCreator,Foxit,novaPDF,PrimoPDF,Microsoft To Do,PORTPROMPT:,nul:,SHRFAX:,Microsoft.Office.OneNote";
			};
			AddFullWidthRow(layout, restoreDefaults);

			var page = NewTabPage("Advanced");
			page.Controls.Add(layout);
			return page;
		}

		private TabPage BuildSavedPdfTab()
		{
			var layout = NewTabLayout();

			AddFullWidthRow(layout, NewLabel("Full-page receipts sent to a PDF writer"));

			var intro = NewHint(
				"A driver only ever sees a finished page, so printing an A4 receipt to a PDF writer\r\n" +
				"stores a picture of an invoice - no selectable text, and no search. The A4 template\r\n" +
				"is a vector document before Windows sees it, so a destination that is really a file\r\n" +
				"can be given the document itself instead.");
			intro.Margin = new Padding(3, 3, 3, 10);
			AddFullWidthRow(layout, intro);

			fullPagePdfCheckbox.Text = "Write A4 receipts to a PDF file instead of printing them";
			fullPagePdfCheckbox.AutoSize = true;
			AddFullWidthRow(layout, fullPagePdfCheckbox);

			var note = NewHint(
				"Off by default, and it changes nothing for a station printing to paper. It applies to\r\n" +
				"the queues named on the Advanced tab, and to nothing else.");
			note.Margin = new Padding(23, 3, 3, 10);
			AddFullWidthRow(layout, note);

			fullPagePdfFolderBox.Width = 320;
			var browse = NewDialogButton("Browse...");
			browse.Margin = new Padding(3, 4, 3, 4);
			browse.Click += (_, _) => BrowseForPdfFolder();
			// The Browse button takes the trailing column that a hint occupies on other field
			// rows.
			AddFieldRow(layout, "Folder", fullPagePdfFolderBox, browse);

			var folderNote = NewHint(
				"Blank uses Documents\\GARNOTIA Receipts. Printing is silent - the POS names a printer and\r\n" +
				"nobody is standing at the till to answer a save dialog - so this is configuration\r\n" +
				"rather than a prompt. A reprint is suffixed, never written over.");
			AddFullWidthRow(layout, folderNote);

			AddSpacerRow(layout);

			var page = NewTabPage("Saved PDFs");
			page.Controls.Add(layout);
			return page;
		}

		private Panel BuildFooter()
		{
			var footer = new TableLayoutPanel
			{
				Dock = DockStyle.Bottom,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				ColumnCount = 4,
				RowCount = 2,
				Padding = new Padding(12, 8, 12, 10),
			};
			// Only the third column is Percent, so it soaks up spare width. That pushes the Save
			// and Cancel panel in the fourth column to the right edge, while the left-anchored
			// test button sits at the start of the stretchy column.
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

			var label = NewLabel("Test printer");
			label.Anchor = AnchorStyles.Left;
			label.Margin = new Padding(3, 6, 10, 6);

			testPrinterBox.DropDownStyle = ComboBoxStyle.DropDown;
			testPrinterBox.Width = 240;
			testPrinterBox.Anchor = AnchorStyles.Left;
			testPrinterBox.Margin = new Padding(3, 5, 3, 5);
			try
			{
				// Fills the picker with the spooler's installed printer names, in the order they
				// are enumerated.
				foreach (string installed in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
				{
					testPrinterBox.Items.Add(installed);
				}
			}
			catch
			{
				// No spooler to enumerate; a test named by hand still works.
			}

			testButton.Text = "Send Test Print";
			testButton.AutoSize = true;
			testButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			testButton.Padding = new Padding(10, 4, 10, 4);
			testButton.Anchor = AnchorStyles.Left;
			// Breathing room between the picker and its button - without it the
			// two read as one combined control rather than a field and an action.
			testButton.Margin = new Padding(10, 3, 3, 3);
			testButton.Click += TestButton_Click;

			var saveButton = NewDialogButton("Save");
			saveButton.Click += SaveButton_Click;
			var cancelButton = NewDialogButton("Cancel");
			// A DialogResult closes the form when it is shown modally. Save sets none, so the
			// dialog stays open after a save.
			cancelButton.DialogResult = DialogResult.Cancel;

			var dialogButtons = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.RightToLeft,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Anchor = AnchorStyles.Right,
				Margin = new Padding(3),
			};
			// With right-to-left flow the first control added sits rightmost, so Cancel ends up at
			// the edge with Save to its left.
			dialogButtons.Controls.Add(cancelButton);
			dialogButtons.Controls.Add(saveButton);

			routingPreview.AutoSize = true;
			routingPreview.Margin = new Padding(3, 4, 3, 0);
			routingPreview.ForeColor = Color.FromArgb(110, 110, 110);

			footer.Controls.Add(label, 0, 0);
			footer.Controls.Add(testPrinterBox, 1, 0);
			footer.Controls.Add(testButton, 2, 0);
			footer.Controls.Add(dialogButtons, 3, 0);
			footer.Controls.Add(routingPreview, 0, 1);
			footer.SetColumnSpan(routingPreview, 4);
			// Enter triggers Save and Escape triggers Cancel, from anywhere on the form.
			AcceptButton = saveButton;
			CancelButton = cancelButton;
			return footer;
		}

		private static TabPage NewTabPage(string title)
		{
			return new TabPage(title)
			{
				UseVisualStyleBackColor = true,
				Padding = new Padding(14, 12, 14, 8),
			};
		}

		private static TableLayoutPanel NewTabLayout()
		{
			var layout = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				AutoScroll = true,
				ColumnCount = 3,
			};
			// The two AutoSize columns span the whole tab, so every caption lines up and every
			// field starts at the same x, set by the widest caption.
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			return layout;
		}

		private static void AddGrowingRow(TableLayoutPanel layout, Control control)
		{
			// RowCount is the next free row index. Each Add helper appends one row and bumps it,
			// so rows appear in the order the helpers are called.
			int row = layout.RowCount;
			// A Percent row receives the height left after the AutoSize rows. If a tab had
			// several, they would share that height equally.
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			layout.Controls.Add(control, 0, row);
			layout.SetColumnSpan(control, layout.ColumnCount);
			layout.RowCount = row + 1;
		}

		private static void AddSpacerRow(TableLayoutPanel layout)
		{
			// A Percent row never collapses to AutoSize, so one of these is what
			// stops the final checkbox of a tab being stretched to the full height
			// of the tab by the rows above it.
			int row = layout.RowCount;
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			layout.RowCount = row + 1;
		}

		private static void AddFullWidthRow(TableLayoutPanel layout, Control control)
		{
			int row = layout.RowCount;
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.Controls.Add(control, 0, row);
			layout.SetColumnSpan(control, layout.ColumnCount);
			layout.RowCount = row + 1;
		}

		private static void AddFieldRow(TableLayoutPanel layout, string caption, Control input, Control trailing)
		{
			int row = layout.RowCount;
			var label = NewLabel(caption);
			// Centred, so a caption that wraps onto two lines stays level with its
			// field - left-anchored, it sat at the top and the two lines above it
			// read as part of the row above.
			label.Anchor = AnchorStyles.Left;
			label.Margin = new Padding(3, 6, 14, 6);
			input.Anchor = AnchorStyles.Left;
			input.Margin = new Padding(3, 5, 3, 5);
			trailing.Anchor = AnchorStyles.Left;
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			// Caption, input and trailing control fill columns 0, 1 and 2. The trailing control
			// lands in the Percent column that takes the leftover width.
			layout.Controls.Add(label, 0, row);
			layout.Controls.Add(input, 1, row);
			layout.Controls.Add(trailing, 2, row);
			layout.RowCount = row + 1;
		}

		private static Label NewLabel(string text)
		{
			return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 3, 3, 6) };
		}

		private static Label NewHint(string text)
		{
			var hint = NewLabel(text);
			hint.ForeColor = Color.FromArgb(110, 110, 110);
			// The wider left margin indents hints away from the fields and labels they explain.
			hint.Margin = new Padding(14, 6, 3, 6);
			return hint;
		}

		private static Button NewDialogButton(string text)
		{
			return new Button
			{
				Text = text,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Padding = new Padding(18, 6, 18, 6),
				Margin = new Padding(8, 3, 3, 3),
			};
		}

		private void BrowseForPdfFolder()
		{
			using var dialog = new FolderBrowserDialog();
			dialog.Description = "Where should saved A4 receipts be written?";
			dialog.UseDescriptionForTitle = true;
			// Opens at the typed folder if there is one; otherwise it opens where a blank setting
			// would actually write.
			dialog.SelectedPath = fullPagePdfFolderBox.Text.Trim().Length > 0
				? fullPagePdfFolderBox.Text.Trim()
				: PrintPreferences.ResolveFullPagePdfFolder();

			// Cancelling the dialog leaves the box unchanged.
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				fullPagePdfFolderBox.Text = dialog.SelectedPath;
			}
		}

		private void LoadSettings()
		{
			enabledCheckbox.Checked = PrintPreferences.NetworkPrintingEnabled;
			usbRawCheckbox.Checked = PrintPreferences.UsbRawPrintingEnabled;
			defaultRouteCombo.SelectedItem = RouteChoice.For(PrintPreferences.DefaultRoute);
			// This normalises every newline to CRLF for the multiline box. For example,
			// "A\r\nB\nC" becomes "A\r\r\nB\r\nC" after the first replace and "A\r\nB\r\nC" after
			// the second.
			printersBox.Text = PrintPreferences.PrinterRules
				.Replace("\n", "\r\n")
				.Replace("\r\r\n", "\r\n");
			// Invariant formatting matches the invariant parse in ReadInt, so a value round-trips
			// regardless of the machine's culture.
			widthBox.Text = PrintPreferences.NetworkPaperWidthDots.ToString(CultureInfo.InvariantCulture);
			chunkSizeBox.Text = PrintPreferences.NetworkChunkSize.ToString(CultureInfo.InvariantCulture);
			chunkDelayBox.Text = PrintPreferences.NetworkChunkDelayMs.ToString(CultureInfo.InvariantCulture);
			paperHeightBox.Text = PrintPreferences.DirectPaperHeight.ToString(CultureInfo.InvariantCulture);
			spoolerTimeoutBox.Text = PrintPreferences.SpoolerTimeoutMs.ToString(CultureInfo.InvariantCulture);
			drawerTimeoutBox.Text = PrintPreferences.DrawerTimeoutMs.ToString(CultureInfo.InvariantCulture);
			virtualWritersBox.Text = PrintPreferences.VirtualWriterPatterns;
			fitPaperCheckbox.Checked = PrintPreferences.FitPaperToMaxHeight;
			fullPagePdfCheckbox.Checked = PrintPreferences.FullPageToPdfFile;
			fullPagePdfFolderBox.Text = PrintPreferences.FullPagePdfFolder;
			// An empty folder box shows the folder that would really be used, without storing it
			// as the setting.
			fullPagePdfFolderBox.PlaceholderText = PrintPreferences.ResolveFullPagePdfFolder();
		}

		private void SaveButton_Click(object sender, EventArgs e)
		{
			// A rule error stops the save before any preference is written, so a rejected save
			// changes nothing.
			if (!ValidatePrinterMap())
			{
				return;
			}

			PrintPreferences.NetworkPrintingEnabled = enabledCheckbox.Checked;
			PrintPreferences.UsbRawPrintingEnabled = usbRawCheckbox.Checked;
			PrintPreferences.DefaultRoute = SelectedRoute();
			PrintPreferences.PrinterRules = printersBox.Text;
			// Text that does not parse falls back to the current stored value. For example, "57 6"
			// or "abc" leaves NetworkPaperWidthDots as it was.
			PrintPreferences.NetworkPaperWidthDots = ReadInt(widthBox, PrintPreferences.NetworkPaperWidthDots);
			PrintPreferences.NetworkChunkSize = ReadInt(chunkSizeBox, PrintPreferences.NetworkChunkSize);
			PrintPreferences.NetworkChunkDelayMs = ReadInt(chunkDelayBox, PrintPreferences.NetworkChunkDelayMs);
			PrintPreferences.DirectPaperHeight = ReadInt(paperHeightBox, PrintPreferences.DirectPaperHeight);
			PrintPreferences.SpoolerTimeoutMs = ReadInt(spoolerTimeoutBox, PrintPreferences.SpoolerTimeoutMs);
			PrintPreferences.DrawerTimeoutMs = ReadInt(drawerTimeoutBox, PrintPreferences.DrawerTimeoutMs);
			PrintPreferences.VirtualWriterPatterns = virtualWritersBox.Text;
			PrintPreferences.FitPaperToMaxHeight = fitPaperCheckbox.Checked;
			PrintPreferences.FullPageToPdfFile = fullPagePdfCheckbox.Checked;
			PrintPreferences.FullPagePdfFolder = fullPagePdfFolderBox.Text;
			// Reloading shows what the preferences now return. A box whose text failed to parse is
			// reset to the value that was kept.
			LoadSettings();

			MessageBox.Show("Direct printing settings saved.", "Success",
				MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private bool ValidatePrinterMap()
		{
			// The results are copied into a list so they are enumerated once and can be counted
			// and joined.
			var errors = new List<string>(PrintPreferences.FindRuleErrors(printersBox.Text));
			if (errors.Count == 0)
			{
				return true;
			}

			// Errors are separated by blank lines, and the title gives the count when there is
			// more than one.
			MessageBox.Show(string.Join("\r\n\r\n", errors),
				errors.Count == 1 ? "Invalid rule" : $"{errors.Count} invalid rules",
				MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}

		private void HookLiveUpdates()
		{
			// The rule text affects both the status line and where the named printer would route,
			// so both are refreshed.
			printersBox.TextChanged += (_, _) =>
			{
				UpdateRulesStatus();
				UpdateRoutingPreview();
			};
			// Both events are hooked, because typing a name raises TextChanged and picking one
			// from the list raises SelectedIndexChanged.
			testPrinterBox.TextChanged += (_, _) => UpdateRoutingPreview();
			testPrinterBox.SelectedIndexChanged += (_, _) => UpdateRoutingPreview();
			enabledCheckbox.CheckedChanged += (_, _) => UpdateRoutingPreview();
			usbRawCheckbox.CheckedChanged += (_, _) => UpdateRoutingPreview();
			defaultRouteCombo.SelectedIndexChanged += (_, _) => UpdateRoutingPreview();
			UpdateRulesStatus();
			UpdateRoutingPreview();
		}

		private void UpdateRulesStatus()
		{
			var errors = new List<string>(PrintPreferences.FindRuleErrors(printersBox.Text));
			if (errors.Count > 0)
			{
				// Only the first error fits on the line. With three errors it reads as the first
				// error followed by "(+2 more)".
				rulesStatus.Text = errors.Count == 1
					? errors[0]
					: $"{errors[0]}   (+{errors.Count - 1} more)";
				rulesStatus.ForeColor = Color.FromArgb(170, 40, 40);
			}
			else
			{
				int count = 0;
				// Counting runs only once the text has no errors, so the count reflects rules that
				// parse.
				foreach (var _ in PrintPreferences.ParseRules(printersBox.Text))
				{
					count++;
				}

				rulesStatus.Text = count switch
				{
					0 => "No rules - every printer follows the setting above.",
					1 => "1 rule, and it reads correctly.",
					_ => $"{count} rules, and they all read correctly.",
				};
				rulesStatus.ForeColor = Color.FromArgb(110, 110, 110);
			}
		}

		private void UpdateRoutingPreview()
		{
			string name = testPrinterBox.Text.Trim();
			if (name.Length == 0)
			{
				routingPreview.Text = "Name a printer above to see where its jobs would go.";
				routingPreview.ForeColor = Color.FromArgb(110, 110, 110);
				return;
			}

			try
			{
				// This uses the unsaved checkboxes, rule text and default route, so the preview
				// reflects edits before Save.
				var target = PrintPreferences.ResolveTarget(name, enabledCheckbox.Checked,
					usbRawCheckbox.Checked, printersBox.Text, SelectedRoute());
				routingPreview.Text = "Goes to " + target.Describe();
				routingPreview.ForeColor = target.IsDirect
					? Color.FromArgb(0, 110, 60)
					: Color.FromArgb(110, 110, 110);
			}
			catch
			{
				// Any exception from resolving blanks the preview instead of escaping from a
				// change handler.
				routingPreview.Text = string.Empty;
			}
		}

		private string SelectedRoute()
		{
			// If nothing is selected, "legacy" is returned, the same value RouteChoice.For falls
			// back to.
			return defaultRouteCombo.SelectedItem is RouteChoice choice
				? choice.Value
				: "legacy";
		}

		private sealed class RouteChoice
		{
			internal static readonly RouteChoice Legacy = new("legacy", "Windows spooler - leave them alone");
			internal static readonly RouteChoice Socket = new("socket", "Socket, found from the Windows port");
			internal static readonly RouteChoice Raw = new("raw", "RAW through the Windows queue");
			internal static readonly RouteChoice Auto = new("auto", "Socket if it has one, otherwise RAW");

			private readonly string _caption;

			internal string Value { get; }

			private RouteChoice(string value, string caption)
			{
				Value = value;
				_caption = caption;
			}

			public override string ToString()
			{
				// The combo box shows this caption, while Value is what gets stored.
				return _caption;
			}

			internal static RouteChoice For(string value)
			{
				// Matching ignores case. Null, empty or any other value maps to Legacy, so an
				// unrecognised stored route shows as the spooler choice.
				if (string.Equals(value, "socket", StringComparison.OrdinalIgnoreCase))
				{
					return Socket;
				}

				if (string.Equals(value, "raw", StringComparison.OrdinalIgnoreCase))
				{
					return Raw;
				}

				if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
				{
					return Auto;
				}

				return Legacy;
			}
		}

		private async void TestButton_Click(object sender, EventArgs e)
		{
			// The name is taken exactly as typed, trimmed, because that is what the resolver is
			// given.
			string printerName = testPrinterBox.Text.Trim();
			if (printerName.Length == 0)
			{
				MessageBox.Show("Enter the name of a printer to test, as the POS sends it.",
					"Test print", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// Invalid rule text is reported before resolving, so the test never runs against rules
			// that failed to parse.
			if (!ValidatePrinterMap())
			{
				return;
			}

			// Through the SAME resolver the printer would get in anger, so the
			// width and pacing tested here are the rule's, not the form's defaults.
			var target = PrintPreferences.ResolveTarget(printerName, enabledCheckbox.Checked,
				usbRawCheckbox.Checked, printersBox.Text, SelectedRoute());

			// Only a direct target has a path this form can exercise; anything else gets a warning
			// and no print.
			if (!target.IsDirect)
			{
				MessageBox.Show(
					$"'{target.PrinterName}' would print through the Windows spooler, so there is nothing here to test.\r\n\r\n" +
					"Tick the switch for its kind of printer, or add a line above sending it where you want it.",
					"Test print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// For each of width, chunk size and delay, Preferred chooses between the resolved
			// target's value and the value typed on the form, compared against the stored default.
			int widthDots = Preferred(target.PaperWidthDots, PrintPreferences.NetworkPaperWidthDots,
				ReadInt(widthBox, PrintPreferences.NetworkPaperWidthDots));
			int chunkSize = Preferred(target.ChunkSize, PrintPreferences.NetworkChunkSize,
				ReadInt(chunkSizeBox, PrintPreferences.NetworkChunkSize));
			int chunkDelay = Preferred(target.ChunkDelayMs, PrintPreferences.NetworkChunkDelayMs,
				ReadInt(chunkDelayBox, PrintPreferences.NetworkChunkDelayMs));

			// Disabling the button stops a second click from starting an overlapping test while
			// this one runs.
			testButton.Enabled = false;
			testButton.Text = "Printing ...";
			try
			{
				// The print runs on a pool thread so the dialog keeps responding. The await
				// resumes on the UI thread, so the message boxes and the finally block touch
				// controls safely.
				await Task.Run(() => PrintDispatcher.PrintTestPage(target, widthDots, chunkSize, chunkDelay));
				MessageBox.Show("Test page sent.", "Test print",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				// Whatever the dispatcher throws is shown by its message alone, and the button is
				// still restored by the finally block.
				MessageBox.Show(ex.Message, "Test print failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				testButton.Text = "Send Test Print";
				testButton.Enabled = true;
			}
		}

		// A rule value that differs from the stored default wins; otherwise the
		// form's value is used.
		private static int Preferred(int fromRule, int stored, int onForm)
		{
			// With 576 stored and 512 typed on the form, a rule width of 384 gives 384. A rule
			// resolving to 576, including one that names 576 explicitly, cannot be told from no
			// override and gives 512.
			return fromRule == stored ? onForm : fromRule;
		}

		private static int ReadInt(TextBox box, int fallback)
		{
			// The text is trimmed and read as an optionally signed integer in the invariant
			// culture. "1,000" or an empty box fails and returns the fallback, while " -40 " gives
			// -40.
			return int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
				? value
				: fallback;
		}
	}
}
