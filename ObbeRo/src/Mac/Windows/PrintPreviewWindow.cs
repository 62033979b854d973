/*
 * Shows an A4 preview of a report PDF and then prints it to a system queue or saves it as a file.
 * A hidden browser loads the report's HTML and prints it to the PDF path, and PdfPages turns the
 * first pages into bitmaps that are shown in a scrolling column. Every change to scale or layout
 * queues a debounced Redraw, and a semaphore with a request counter lets only the newest draw show
 * its pages. ShowPrintable enables the buttons only when the shown pages match the controls. The
 * printer list is read in the background and merged with the remembered choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObbeRo.Mac.Browser;
using ObbeRo.Mac.Printing;
using Xilium.CefGlue;

namespace ObbeRo.Mac.Windows;

/// <summary>Previews a report as it will print on A4 paper, then prints it to a system
/// printer queue or saves it as a PDF. Settings:
///   Print  — 'Printer', 'Copies', 'Pages'
///   Page   — 'Layout', 'Scale'
/// The pages are laid out again at a new scale or layout. Scales are 10–200% and page
/// ranges are checked here and passed on to the queue.</summary>
internal sealed class PrintPreviewWindow : Window
{
    /// <summary>
    /// Each preview page is drawn 1100 pixels wide, and at most the first 20 pages are drawn; the
    /// status line says when the document has more.
    /// </summary>
    private const int PageWidthPixels = 1100;
    private const int PagesShown = 20;
    /// <summary>
    /// A draw that takes longer than this counts as failed in DrawPdf.
    /// </summary>
    private static readonly TimeSpan DrawingTimeout = TimeSpan.FromSeconds(30);
    private const double ControlWidth = 220;
    private const string PageRangeHint = "For example 1-3, 5";
    private const string ScaleHint = "Smaller fits more per page";
    private const string SaveAsPdfSetting = "Save as PDF";
    /// <summary>
    /// The empty Queue is what marks this choice as saving a PDF, and its label is stored in
    /// MacSettings.ReportPrinter to remember it.
    /// </summary>
    private static readonly Choice SaveAsPdf = new(SaveAsPdfSetting, string.Empty);

    private readonly string title;
    private readonly string pdf;
    private readonly GarnotiaBrowser browser = new();
    /// <summary>
    /// Allows one draw at a time, because Redraw and a ranged Save both print through the same
    /// hidden browser.
    /// </summary>
    private readonly SemaphoreSlim drawing = new(1, 1);
    /// <summary>
    /// Restarting the timer on each change pushes the tick 350 ms later, so typing "150" produces
    /// one redraw rather than three.
    /// </summary>
    private readonly DispatcherTimer redrawSoon = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Counts Redraw requests, so a draw whose number is no longer the latest throws away its
    /// result.
    /// </summary>
    private int drawn;
    private bool closed;
    private PdfPages.Drawn? shown;

    private readonly StackPanel pages = new() { Spacing = 16, Margin = new(24), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock status = new() { Text = "Preparing…", Foreground = Form.Muted, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox printer = new() { Width = ControlWidth, PlaceholderText = "Finding printers…", IsEnabled = false };
    private readonly TextBox copies = Field("1");
    private readonly TextBlock copiesDetail = Form.Detail(string.Empty);
    private readonly TextBox pageRange = Field(string.Empty, watermark: "All");
    private readonly TextBlock pageRangeDetail = Form.Detail(PageRangeHint);
    private readonly TextBox scale = Field("100", suffix: "%");
    private readonly TextBlock scaleDetail = Form.Detail(ScaleHint);
    private readonly Button print = Form.MainButton("Print");
    private readonly Button openInPreview = Form.WhiteButton("Open in Preview");
    private bool landscape;
    /// <summary>
    /// The scale and layout of the pages now shown; ShowPrintable compares them with the controls
    /// and Save reuses them.
    /// </summary>
    private double drawnScale = 1;
    private bool drawnLandscape;

    public PrintPreviewWindow(string title, string pdf, string htmlPath)
    {
        // The title becomes the print job's title, with "GARNOTIA" used when it is blank.
        this.title = string.IsNullOrWhiteSpace(title) ? "GARNOTIA" : title;
        this.pdf = pdf;
        browser.Address = new Uri(htmlPath).AbsoluteUri;
        browser.Width = 820;
        browser.Height = 900;
        Title = "Print";
        Width = 1120;
        Height = 800;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Form.PageBackground;
        Content = Layout();
        copiesDetail.IsVisible = false;
        print.IsEnabled = false;
        openInPreview.IsEnabled = false;

        // The tick stops the timer first so it fires once per burst of changes.
        redrawSoon.Tick += (_, _) => { redrawSoon.Stop(); _ = Redraw(); };
        scale.TextChanged += (_, _) =>
        {
            ShowProblem(scaleDetail, Scale() is null, ScaleHint, "Write a number from 10 to 200");
            // A redraw is queued only for a readable scale that differs from the drawn one, or
            // while a draw runs, since that draw records the scale it started with. Retyping the
            // drawn value otherwise does not lay the pages out again.
            if (Scale() is { } value && (value != drawnScale || drawing.CurrentCount == 0)) RedrawSoon();
            ShowPrintable();
        };
        // The copies hint is empty, so its detail line stays hidden until the number is
        // unreadable.
        copies.TextChanged += (_, _) => { ShowProblem(copiesDetail, Copies() is null, string.Empty, "Write a number from 1 to 99"); ShowPrintable(); };
        pageRange.TextChanged += (_, _) => { ShowProblem(pageRangeDetail, PageRanges() == string.Empty, PageRangeHint, "Use page numbers, for example 1-3, 5"); ShowPrintable(); };
        // Saving a PDF has no copies, so the box is disabled and ShowPrintable skips the Copies
        // check for that choice.
        printer.SelectionChanged += (_, _) => { var chosen = printer.SelectedItem is Choice choice && choice.SavesPdf; print.Content = chosen ? "Save…" : "Print"; copies.IsEnabled = !chosen; ShowPrintable(); };
        print.Click += async (_, _) =>
        {
            if (printer.SelectedItem is Choice { SavesPdf: true }) await Save();
            else await Print();
        };
        // Opens the preview PDF, drawn at the current settings, in Preview.
        openInPreview.Click += (_, _) => ProcessRunner.Run("/usr/bin/open", ["-a", "Preview", pdf], null, 15000);

        var loaded = false;
        browser.LoadEnd += (_, e) =>
        {
            // Only the first main-frame load starts the first draw; the work is posted to the UI
            // thread because Redraw changes controls.
            if (!e.Frame.IsMain || loaded) return;
            loaded = true;
            Dispatcher.UIThread.Post(async () => { await Task.Delay(280); await Redraw(); });
        };
        browser.LoadError += (_, e) =>
        {
            // Only main-frame errors other than Aborted are shown and reported.
            if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted) return;
            Dispatcher.UIThread.Post(() => status.Text = "The document could not be opened.");
            ProblemReport.Send("print preview", $"{e.ErrorCode} {e.ErrorText}");
        };
        Closed += (_, _) =>
        {
            // Setting closed makes a draw still in flight discard its pictures, ShowPages(null)
            // frees the shown bitmaps, and a failed delete of the HTML file is ignored.
            closed = true;
            redrawSoon.Stop();
            ShowPages(null);
            browser.Dispose();
            try { File.Delete(htmlPath); } catch (IOException) { }
        };

        // The printer list is read on the thread pool and handed back to the UI thread; Choices
        // catches its own errors, so a result is always there to read.
        _ = Task.Run(Choices).ContinueWith(found => Dispatcher.UIThread.Post(() => ShowChoices(found.Result.Choices, found.Result.Default)));
    }

    private Control Layout()
    {
        var pageScroll = new ScrollViewer { Content = pages, Background = Form.FooterBackground, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // Segment 0 is portrait and 1 landscape; a change queues a redraw and disables printing
        // until the new pages are drawn.
        var orientation = Form.Segments(["Portrait", "Landscape"], 0, chosen => { landscape = chosen == 1; RedrawSoon(); ShowPrintable(); }, out var orientationButtons);
        orientation.Width = ControlWidth;
        foreach (var button in orientationButtons)
        {
            // With two buttons each is (220 - 4) / 2 = 108 wide.
            button.Width = (ControlWidth - 4) / orientationButtons.Length;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        var settings = Form.Groups(
            Form.Group("Print",
                [Form.Row("Printer", printer),
                Form.Row("Copies", copies, copiesDetail),
                Form.Row("Pages", pageRange, pageRangeDetail)],
                null),
            Form.Group("Page",
                [Form.Row("Layout", orientation),
                Form.Row("Scale", scale, scaleDetail)],
                "A4 paper. The pages are laid out again at a new scale or layout, as they will print."));
        var panel = new ScrollViewer { Content = settings, Width = 480 };
        Grid.SetColumn(panel, 1);
        var content = new Grid { ColumnDefinitions = new("*,Auto") };
        content.Children.Add(pageScroll);
        content.Children.Add(panel);

        var cancel = Form.WhiteButton("Cancel");
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var footer = new DockPanel();
        var buttons = Form.Footer(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { openInPreview, status } }, cancel, print);
        DockPanel.SetDock(buttons, Dock.Bottom);
        footer.Children.Add(buttons);
        footer.Children.Add(content);

        // The browser that lays out the pages is kept off the screen's left edge.
        var hidden = new Canvas();
        Canvas.SetLeft(browser, HiddenOffScreenLeft);
        hidden.Children.Add(browser);
        // The footer and the hidden canvas share one grid cell.
        var layout = new Grid();
        layout.Children.Add(footer);
        layout.Children.Add(hidden);
        return layout;
    }

    private const double HiddenOffScreenLeft = -5000;

    private static TextBox Field(string text, string watermark = "", string suffix = "")
    {
        var box = new TextBox { Text = text, Watermark = watermark, Width = ControlWidth, VerticalContentAlignment = VerticalAlignment.Center };
        // The suffix, such as "%", sits inside the box at its right edge.
        if (suffix.Length > 0) box.InnerRightContent = new TextBlock { Text = suffix, Foreground = Form.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
        return box;
    }

    private static void ShowProblem(TextBlock detail, bool unreadable, string hint, string problem)
    {
        detail.Text = unreadable ? problem : hint;
        detail.Foreground = unreadable ? Form.Broken : Form.Muted;
        // The detail line is hidden whenever the chosen text is empty.
        detail.IsVisible = detail.Text.Length > 0;
    }

    /// <summary>
    /// Both ends are inclusive: "150" gives 1.5, while "5" or "abc" gives null.
    /// </summary>
    private double? Scale() => int.TryParse(scale.Text?.Trim(), out var value) && value is >= 10 and <= 200 ? value / 100.0 : null;

    private int? Copies() => int.TryParse(copies.Text?.Trim(), out var value) && value is >= 1 and <= 99 ? value : null;

    /// <summary>The 'Pages' box as '1-3, 5' with spaces allowed, so a range cannot be 'x'
    /// or '1-'. Null when it is blank (print all) and '' when it cannot be used.</summary>
    private string? PageRanges()
    {
        // Whitespace is stripped first, so "1 - 3, 5" becomes "1-3,5", which the pattern accepts
        // and which is the text passed on; "1-" fails and gives ''.
        var text = Regex.Replace(pageRange.Text ?? string.Empty, @"\s", string.Empty);
        if (text.Length == 0) return null;
        return Regex.IsMatch(text, @"^\d+(-\d+)?(,\d+(-\d+)?)*$") ? text : string.Empty;
    }

    private void ShowPrintable()
    {
        // An unreadable scale gives null, which never equals drawnScale, so printing stays off
        // until the scale is fixed and redrawn.
        var drawnNow = shown is { Pictures.Count: > 0 } && !redrawSoon.IsEnabled && Scale() == drawnScale && landscape == drawnLandscape;
        print.IsEnabled = drawnNow
            && printer.SelectedItem is not null
            && (printer.SelectedItem is Choice { SavesPdf: true } || Copies() is not null)
            && PageRanges() != string.Empty;
        openInPreview.IsEnabled = drawnNow;
    }

    private void RedrawSoon()
    {
        redrawSoon.Stop();
        redrawSoon.Start();
    }

    /// <summary>Lays the document out on A4 paper and shows the first pages.</summary>
    private async Task Redraw()
    {
        if (closed) return;
        // The number and settings are taken before waiting, so the draw uses the values as they
        // were when it was asked for.
        var mine = ++drawn;
        // An unreadable scale keeps the last drawn scale.
        var wantedScale = Scale() ?? drawnScale;
        var wantedLandscape = landscape;
        status.Text = "Updating…";
        print.IsEnabled = false;
        openInPreview.IsEnabled = false;
        await drawing.WaitAsync();
        try
        {
            // A newer request made while this one waited takes over, and this one ends without
            // drawing.
            if (mine != drawn || closed) return;
            var ok = await DrawPdf(PrintPreview.A4(wantedLandscape, wantedScale), pdf);
            // A failed PDF gives an empty result with zero counts, which leads to the "could not
            // be drawn" branch.
            var result = ok ? await Task.Run(() => PdfPages.Draw(pdf, PageWidthPixels, PagesShown)) : new(new(), 0, 0, 0);
            if (mine != drawn || closed)
            {
                // Superseded pictures were never shown, so they are freed here.
                foreach (var picture in result.Pictures) picture.Dispose();
                return;
            }
            // These are set before ShowPages because it reads drawnLandscape for the page width.
            drawnScale = wantedScale;
            drawnLandscape = wantedLandscape;
            ShowPages(result);
            if (result.Pictures.Count == 0)
            {
                status.Text = "The pages could not be drawn.";
                ProblemReport.Send("print preview", $"PrintToPdf ok={ok}, pages=0");
                return;
            }
            // For example, 1 gives "1 page", 12 gives "12 pages" and 35 gives "Showing the first
            // 20 of 35 pages".
            status.Text = result.PageCount == 1
                ? "1 page"
                : result.PageCount <= PagesShown ? $"{result.PageCount} pages" : $"Showing the first {PagesShown} of {result.PageCount} pages";
            ShowPrintable();
        }
        finally
        {
            // Releasing in finally keeps a failed draw from blocking later ones.
            drawing.Release();
        }
    }

    /// <summary>PrintToPdf raced against a timeout so that a vanished host cannot leave the
    /// draw waiting forever.</summary>
    private async Task<bool> DrawPdf(CefPdfPrintSettings settings, string path)
    {
        // A browser with no host counts as a failed draw.
        if (browser.Cef?.GetHost() is not { } host) return false;
        var answer = PdfWindow.Draw(host, path, settings);
        // answer.Result is read only when answer finished first; after a timeout the result is
        // false.
        return await Task.WhenAny(answer, Task.Delay(DrawingTimeout)) == answer && answer.Result;
    }

    private void ShowPages(PdfPages.Drawn? result)
    {
        // The previous bitmaps are freed before they are dropped; a null result only clears the
        // column.
        if (shown != null) foreach (var picture in shown.Pictures) picture.Dispose();
        pages.Children.Clear();
        shown = result;
        if (result == null) return;
        // Pages show 520 wide in portrait and 720 in landscape, keeping the bitmap's shape: a 1100
        // × 1556 bitmap at 520 becomes about 735.6 high.
        double width = drawnLandscape ? 720 : 520;
        foreach (var picture in result.Pictures)
            pages.Children.Add(new Border
            {
                Width = width,
                Height = width * picture.PixelSize.Height / picture.PixelSize.Width,
                Background = Brushes.White,
                BoxShadow = BoxShadows.Parse("0 1 4 0 #33000000"),
                Child = new Image { Source = picture, Stretch = Stretch.Uniform }
            });
    }

    /// <summary>Sends the PDF to the chosen queue 'Copies' times with the chosen pages (blank
    /// means every page) and remembers the printer. A failure is reported and shown.</summary>
    private async Task Print()
    {
        // Nothing happens without a printer choice or drawn pages.
        if (printer.SelectedItem is not Choice selected || shown is null) return;
        if (Copies() is not { } copiesCount) return;
        var ranges = PageRanges();
        // The shown drawing is held so the paper size sent is the one just drawn, even if the
        // pages change while the job runs.
        var printed = shown;
        print.IsEnabled = false;
        try
        {
            var document = await File.ReadAllBytesAsync(pdf);
            // Sending runs on the thread pool with 30000 as its time limit.
            await Task.Run(() => MacServices.PrintQueue.SendDocument(selected.Queue, document, title,
                printed.WidthPoints, printed.HeightPoints, copiesCount, ranges, 30000));
            // The remembered queue is preselected by ShowChoices the next time.
            MacSettings.ReportPrinter = selected.Queue;
            Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // After a failure ShowPrintable turns the button back on before the error is shown.
            ShowPrintable();
            ProblemReport.Send("print", ex.Message);
            await MessageDialog.Tell(this, "Error Printing", ex.Message);
        }
    }

    private async Task Save()
    {
        // A 'Pages' range is drawn again into its own file, which is then moved into place.
        var ranges = PageRanges();
        var dialog = new FilePickerSaveOptions
        {
            Title = SaveAsPdfSetting,
            SuggestedFileName = Path.GetFileName(pdf),
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true
        };
        // A cancelled picker or a location with no local path returns without changes.
        if (await StorageProvider.SaveFilePickerAsync(dialog) is not { } file || file.TryGetLocalPath() is not { } path) return;
        print.IsEnabled = false;
        try
        {
            if (ranges is null)
            {
                // Without a range the whole preview PDF is copied; overwriting is allowed because
                // the picker has already asked.
                File.Copy(pdf, path, overwrite: true);
            }
            else
            {
                // For example, /tmp/report.pdf gives /tmp/report.pages.pdf.
                var chosen = Path.ChangeExtension(pdf, ".pages.pdf");
                // The drawn settings are reused so the saved pages match the preview.
                var settings = PrintPreview.A4(drawnLandscape, drawnScale);
                settings.PageRanges = ranges;
                // Waiting on the semaphore keeps this print from running during a Redraw on the
                // same browser.
                await drawing.WaitAsync();
                bool saved;
                try
                {
                    saved = await DrawPdf(settings, chosen);
                }
                finally
                {
                    drawing.Release();
                }
                if (!saved)
                {
                    ShowPrintable();
                    // The page count in the message comes from the last drawing.
                    await MessageDialog.Tell(this, "Pages", $"Pages {ranges} could not be saved. Check they are in the document, which has {shown?.PageCount} pages.");
                    return;
                }
                File.Move(chosen, path, overwrite: true);
            }
            // Remembering the PDF choice makes the next window preselect it.
            MacSettings.ReportPrinter = SaveAsPdfSetting;
            Close();
        }
        catch (IOException ex)
        {
            ShowPrintable();
            await MessageDialog.Tell(this, "Error", "The PDF could not be saved. " + ex.Message);
        }
    }

    /// <summary>The system's printer queues after the PDF choice, with repeated descriptions
    /// numbered, and the system's default. When the queues cannot be read, only the PDF
    /// choice is offered.</summary>
    private static (List<Choice> Choices, string Default) Choices()
    {
        try
        {
            var queues = MacServices.Cups.Offered();
            var listed = queues
                .Select((queue, index) =>
                {
                    // Repeated descriptions are numbered by counting earlier matches: "Office",
                    // "Office", "Lab" become "Office", "Office (2)", "Lab".
                    var copies = queues.Take(index).Count(other => other.Description == queue.Description) + 1;
                    return new Choice(copies == 1 ? queue.Description : $"{queue.Description} ({copies})", queue.Name);
                })
                .Prepend(SaveAsPdf)
                .ToList();
            return (listed, MacServices.Cups.DefaultPrinterName());
        }
        catch (Exception) { return ([SaveAsPdf], string.Empty); }
    }

    private void ShowChoices(List<Choice> choices, string systemDefault)
    {
        // The choice goes first to the remembered setting, then to the system default queue, then
        // to Save as PDF.
        var last = MacSettings.ReportPrinter;
        printer.ItemsSource = choices;
        printer.IsEnabled = true;
        printer.SelectedItem = last == SaveAsPdfSetting ? SaveAsPdf
            : choices.FirstOrDefault(c => !c.SavesPdf && c.Queue == last)
            ?? choices.FirstOrDefault(c => !c.SavesPdf && c.Queue == systemDefault)
            ?? SaveAsPdf;
        ShowPrintable();
    }

    private sealed record Choice(string Label, string Queue)
    {
        public bool SavesPdf => Queue.Length == 0;
        /// <summary>
        /// The ComboBox shows the label through ToString.
        /// </summary>
        public override string ToString() => Label;
    }
}
