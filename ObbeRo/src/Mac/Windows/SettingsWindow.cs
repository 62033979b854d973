/*
 * Builds and runs a settings dialog whose controls are filled from the stored settings and the
 * shared printer configuration, and are written back only when Save passes its checks. Both tab
 * pages are built once in the constructor and swapped in and out of one content host, so edits on
 * a hidden page survive a tab switch. Leaving with unsaved edits is judged by comparing a string
 * snapshot of every savable value with the one taken at open or at the last save. The
 * remote-printing switch drives the status line and the pairing button live, from the switch, the
 * stored setting and whether the print server failed to start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ObbeRo.Core.Browser;
using ObbeRo.Core.Printing;
using ObbeRo.Mac.Updates;

namespace ObbeRo.Mac.Windows;

// Settings, split into two tabs: general things you only set once, and everything about
// printing. Nothing is applied until Save, and asking to leave with unsaved changes
// resumes here instead of quietly dropping them.
internal sealed class SettingsWindow : Window
{
    private readonly MainWindow main;
    private readonly PrintConfiguration printers = MacServices.Printers;

    private readonly TextBox address = new() { Watermark = "https://apps.till.example", Width = 300, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
    private readonly TextBox workstation = new() { Width = 300, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
    /// <summary>
    /// Edited by the window-mode segments in General and written back as "Fullscreen" or "Normal"
    /// only on Save.
    /// </summary>
    private bool fullscreen = MacSettings.StartMode == "Fullscreen";

    private readonly Image logo = new() { Width = 40, Height = 40 };
    private readonly Button removeLogo = Form.WhiteButton("Remove");
    /// <summary>
    /// Path of a picked PNG that has not been copied yet. It and logoRemoved are always set as
    /// opposite choices, so at most one of them is active.
    /// </summary>
    private string? newLogo;
    private bool logoRemoved;

    // ST-00 followed by a random number, so the box is never simply left blank.
    private static readonly string SuggestedTillName = $"ST-00{Random.Shared.Next(1, 99999)}";

    private readonly ToggleSwitch network = Form.Switch("Receipt printers on the network");
    private readonly ToggleSwitch usb = Form.Switch("USB receipt printers");
    private readonly TextBlock rulesSummary = Form.Detail("");
    private readonly ToggleSwitch remotePrinting = Form.Switch("Let phones and other computers print through this Mac");
    private readonly TextBlock remoteStatus = Form.Detail("");
    private readonly Button pair = Form.WhiteButton("Pair a Phone…");
    private readonly TextBlock pairDetail = Form.Detail("");

    private readonly ContentControl page = new();
    private readonly Control general;
    private readonly Control printing;
    /// <summary>
    /// Filled through the out parameter of Form.Segments in the constructor, and read by ShowTab to
    /// light only the chosen segment.
    /// </summary>
    private ToggleButton[] tabs = [];
    /// <summary>
    /// Snapshot at opening or at the last successful save; any later difference counts as unsaved
    /// work.
    /// </summary>
    private string saved = "";

    public SettingsWindow(MainWindow main)
    {
        this.main = main;

        Title = "Settings";
        Width = 680;

        // Sized to the page itself rather than a fixed height.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Background = Form.PageBackground;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        address.Text           = MacSettings.MasterUri;
        // An empty stored name falls back to the random suggestion, so a first opening already
        // differs from storage and counts as a change.
        workstation.Text       = MacSettings.WorkStation.Length == 0 ? SuggestedTillName : MacSettings.WorkStation;
        network.IsChecked      = printers.NetworkPrintingEnabled;
        usb.IsChecked          = printers.UsbRawPrintingEnabled;
        remotePrinting.IsChecked = MacSettings.RemotePrintingEnabled;
        remotePrinting.IsCheckedChanged += (_, _) => ShowRemoteStatus();

        ShowLogo();
        ShowRulesSummary();
        ShowRemoteStatus();

        general = General();
        printing = Printing();
        page.Content = general;

        // The list only switches the page, so Save falls where it always has, beneath
        // whichever page is showing rather than next to a tab.
        var segments = Form.Segments(["General", "Printing"], 0, ShowTab, out tabs);
        segments.Margin = new Thickness(0, 16, 0, 0);

        Content = Form.Sheet(segments, page, Footer());
        // Taken only after every control has its starting value, so opening the window alone never
        // looks like an edit.
        saved = Snapshot();

        // Escape runs the same check as the red close button, so it can never lose work either.
        Form.AskBeforeDiscarding(this, () => Snapshot() != saved);

        // Once the content has been sized, keep it on screen. A short monitor would
        // otherwise leave the Save button below the display.
        Opened += (_, _) => FitToScreen();
    }

    private void FitToScreen()
    {
        // Falls back to the primary screen when the window is not yet on any screen, and gives up
        // if there is none at all.
        var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;

        if (screen is null)
            return;

        var area = screen.WorkingArea;

        // Height as Avalonia sees it, leaving room above and below for the Dock.
        // WorkingArea is in pixels, so it is divided by the display scale.
        var available = area.Height / screen.Scaling - 40;

        // Windows that already fit are left alone, and so are screens too short to leave 200
        // units. For example, a 1600-pixel working area at scale 2 gives 800 − 40 = 760, so a
        // 900-unit window is capped at 760 and placed 40 pixels below the top of the working area.
        if (available < 200 || Bounds.Height <= available)
            return;

        MaxHeight = available;
        Position  = new PixelPoint(Position.X, area.Y + (int)(20 * screen.Scaling));
    }

    private void ShowTab(int index)
    {
        for (var i = 0; i < tabs.Length; i++)
            tabs[i].IsChecked = i == index;

        page.Content = index == 0 ? general : printing;
    }

    private Control General()
    {
        // Only the fullscreen field changes here; the stored start mode waits for Save.
        var window = Form.Segments(["A window", "Full screen"], fullscreen ? 1 : 0,
            index => fullscreen = index == 1, out var buttons);

        var change = Form.WhiteButton("Change…");
        change.Click += async (_, _) => await ChooseLogo();

        // Marks the saved logo for deletion on Save and drops any freshly picked file, so the
        // preview and the Remove button update immediately.
        removeLogo.Click += (_, _) =>
        {
            logoRemoved = true;
            newLogo = null;
            ShowLogo();
        };

        return Form.Groups(
            Form.Group("Your GARNOTIA system",
                [Form.Row("Address", address),
                Form.Row("Till name", workstation)],
                note: "The till name tells this Mac apart from your other tills in GARNOTIA."),

            Form.Group("Window",
                [Form.Row("Open GARNOTIA in", window, Form.Detail("From the next time GARNOTIA opens"))]),

            Form.Group("Receipt logo",
                [Form.PictureRow(logo, "Printed at the top of every receipt", "PNG, black and white prints best", removeLogo, change)]));
    }

    private Control Printing()
    {
        var direct = Form.WhiteButton("Direct Printing…");

        direct.Click += async (_, _) =>
        {
            // The rules window gets the current, possibly unsaved, switch values, and the summary
            // is recounted afterwards because the rules may have changed while it was open.
            await new PrintersWindow(network.IsChecked.GetValueOrDefault(),
                usb.IsChecked.GetValueOrDefault()).ShowDialog(this);

            ShowRulesSummary();
        };

        // The settings are supplied through a lambda, so a test page uses the switches and rules
        // as they are when it is run, not as they were when the window opened.
        var test = new TestPrint(this, () => new TestPrint.Settings(
            network.IsChecked.GetValueOrDefault(),
            usb.IsChecked.GetValueOrDefault(),
            printers.PrinterRules,
            printers.DefaultRoute));

        pair.Click += (_, _) => new PhonePrintingWindow().ShowDialog(this);

        return Form.Groups(
            Form.Group("Receipt printers",
                [Form.Row("Receipt printers on the network", network),
                Form.Row("USB receipt printers", usb),
                Form.Row("Direct printing", direct, rulesSummary),
                Form.Row("Test page", test, test.Detail)]),

            Form.Group("Phones and other computers",
                [Form.Row("Let them print through this Mac", remotePrinting, remoteStatus),
                Form.Row("Pair a phone", pair, pairDetail)]));
    }

    private Control Footer()
    {
        var checkForUpdates = new HyperlinkButton
        {
            Content = "Check for Updates…",
            Padding = new Thickness(0),
        };

        checkForUpdates.Click += (_, _) => MacUpdater.CheckNow(main);

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing     = 6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children    =
            {
                new TextBlock
                {
                    Text             = "GARNOTIA " + App.Version + " ·",
                    Foreground       = Form.Muted,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                },

                checkForUpdates,
            },
        };

        var cancel = Form.WhiteButton("Cancel");
        cancel.IsCancel = true;
        // Closes through Close rather than skipping it, so the window's usual closing handling
        // still runs.
        cancel.Click += (_, _) => Close();

        var save = Form.MainButton("Save");
        save.Click += async (_, _) => await Save();

        return Form.Footer(left, cancel, save);
    }

    // How many rules there are is the useful number, not the rules themselves.
    private void ShowRulesSummary()
    {
        // Counts the non-empty lines that are not comments; for example "a\n# note\n\nb" gives 2
        // rules. A null rule text counts as none.
        var rules = (printers.PrinterRules ?? string.Empty).Split('\n')
            .Select(line => line.Trim())
            .Count(line => line.Length > 0 && !line.StartsWith('#'));

        rulesSummary.Text = rules switch
        {
            0 => "No rules yet",
            1 => "1 rule",
            _ => $"{rules} rules",
        };
    }

    private void ShowRemoteStatus()
    {
        var wanted = remotePrinting.IsChecked.GetValueOrDefault();
        var started = MacServices.PrintServer.StartFailure is null;
        // Broken only when the server was already meant to run, because the stored setting is on,
        // and it failed to start. Freshly switched on and unsaved means it has simply not been
        // started yet.
        var broken = wanted && !started && MacSettings.RemotePrintingEnabled;

        // A sentence rather than just On or Off, so the reason is never a mystery.
        remoteStatus.Text = (wanted, started) switch
        {
            (true, true)  => "On. Phones on this Wi-Fi can print.",
            (true, false) when broken
                          => "Phones can't print to this Mac right now. Check that it is on Wi-Fi, then reopen GARNOTIA.",
            (true, false) => "Starts when you save",
            (false, true) => "Stops when GARNOTIA is next opened",
            (false, _)    => "Off",
        };

        // Only the broken case is shown in the warning colour; every other sentence uses the muted
        // colour.
        remoteStatus.Foreground = broken ? Form.Broken : Form.Muted;

        // Pairing needs a running server, so the button stays off both while the switch is off and
        // while a start failure is on record.
        pair.IsEnabled    = wanted && started;
        pairDetail.Text   = pair.IsEnabled ? "Scan the code in the GARNOTIA phone app" : "Turn on printing from phones first";
    }

    private async Task ChooseLogo()
    {
        var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title         = "Choose the receipt logo",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("PNG image") { Patterns = ["*.png"] },
            ],
        })).FirstOrDefault()?.TryGetLocalPath();

        // A cancelled picker, or a file with no local path, leaves the current choice untouched.
        if (file is null)
            return;

        newLogo = file;
        logoRemoved = false;
        ShowLogo();
    }

    // Everything Save would store, so leaving can be checked for unsaved changes.
    private string Snapshot() => string.Join('\x01',
        address.Text, workstation.Text, fullscreen,
        newLogo, logoRemoved,
        network.IsChecked, usb.IsChecked, remotePrinting.IsChecked);

    // visible only when there is a logo to remove, never because there is merely a logo to show
    private void ShowLogo()
    {
        // A freshly picked file always counts; otherwise the button shows only when the saved logo
        // exists and has not been marked for removal.
        removeLogo.IsVisible = newLogo is not null || (!logoRemoved && File.Exists(MacPaths.Logo));
        var bytes = newLogo is not null ? File.ReadAllBytes(newLogo) : ReceiptLogo.Read(logoRemoved ? string.Empty : MacPaths.Logo);

        try
        {
            using var stream = new MemoryStream(bytes);
            logo.Source = new Bitmap(stream);
        }
        catch (Exception)
        {
            logo.Source = null;
        }
    }

    private async Task Save()
    {
        // Checks the address first; on failure the General tab is brought forward so the box that
        // receives focus is actually visible.
        var allowed = MasterUri.TryNormalize(address.Text, out var normalised);

        if (!allowed || normalised is null)
        {
            ShowTab(0);
            await MessageDialog.Tell(this, "Address not allowed", "The address must be on till.example or one of its subdomains.\r\n\r\nFor example:  https://apps.till.example\r\n\r\nAddresses on this machine, such as http://localhost:3000, are also allowed so a local build can be tested.");
            address.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(workstation.Text))
        {
            ShowTab(0);
            await MessageDialog.Tell(this, "Give this till a name", "GARNOTIA uses the name to tell this Mac apart from your other tills.");
            workstation.Focus();
            return;
        }

        // Compared before MasterUri is overwritten below; computing it afterwards would never see
        // a change.
        var addressChanged = normalised != MacSettings.MasterUri;
        // Captured before the settings are written: the server needs starting only when printing
        // from phones is wanted and it is not running, as recorded by a start failure.
        var startPrintServer = remotePrinting.IsChecked.GetValueOrDefault() && MacServices.PrintServer.StartFailure is not null;

        MacSettings.MasterUri          = normalised;
        MacSettings.WorkStation        = workstation.Text.Trim();
        MacSettings.StartMode          = fullscreen ? "Fullscreen" : "Normal";
        MacSettings.RemotePrintingEnabled = remotePrinting.IsChecked.GetValueOrDefault();
        printers.NetworkPrintingEnabled  = network.IsChecked.GetValueOrDefault();
        printers.UsbRawPrintingEnabled   = usb.IsChecked.GetValueOrDefault();

        // A picked file is copied over the stored logo, creating the support folder first; removal
        // deletes the stored file only if it exists.
        if (newLogo is not null)
        {
            Directory.CreateDirectory(MacPaths.Support);
            File.Copy(newLogo, MacPaths.Logo, overwrite: true);
        }
        else if (logoRemoved && File.Exists(MacPaths.Logo))
        {
            File.Delete(MacPaths.Logo);
        }

        // A new address refreshes the menu and goes to its home page.
        if (addressChanged)
        {
            main.RefreshMenu();
            main.GoHome();
        }

        // Updated before any error dialog or Close, so the final Close finds nothing unsaved and
        // asks nothing.
        saved = Snapshot();

        // Turning printing from phones on while GARNOTIA is already open means bringing
        // the print server up too. A failure does not stop the rest being saved.
        if (startPrintServer)
        {
            try
            {
                MacServices.StartPrintServer();
            }
            catch (Exception failure)
            {
                // The settings are already stored by this point, so a start failure only reports
                // the message and still lets the window close.
                await MessageDialog.Tell(this, "Phones can't print to this Mac",
                    "The print server could not start, so phones and other computers cannot print through this Mac.\n\n" + failure.Message);
            }
        }

        Close();
    }
}
