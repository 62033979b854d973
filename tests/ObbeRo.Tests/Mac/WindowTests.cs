/*
 * Drives the macOS app's windows headlessly on the Avalonia UI thread and checks what they save,
 * show and refuse. Each test builds a window and shows it. It then finds controls through the
 * MacTestApp helpers, raises clicks and reads any message dialog that opens. The tests share
 * process-wide state, such as MacSettings, MacServices and the settings file. That is why the
 * class sits in the "Mac app" xUnit collection, whose tests run one after another. Where an
 * action's effect is queued, such as a navigation, the test calls Dispatcher.UIThread.RunJobs
 * before asserting on it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using ObbeRo.Core.Browser;
using ObbeRo.Mac;
using ObbeRo.Mac.Browser;
using ObbeRo.Mac.Windows;

using Xunit;

namespace ObbeRo.Tests.Mac;

[Collection("Mac app")]
public class WindowTests
{
    [AvaloniaFact]
    public void SettingsSavesAddressTillNameAndStartModeAndRefusesAForeignAddress()
    {
        var main = new MainWindow();
        main.Show();
        var settings = new SettingsWindow(main);
        settings.Show();
        // The first text box holds the master address and the second the workstation name, as the
        // assertions on the saved JSON show.
        var boxes = MacTestApp.Find<TextBox>(settings);
        boxes[1].Text = "Till 1";
        MacTestApp.Click(settings, "Save");
        // A fresh install saves the default address it shows.
        Assert.Equal(MacSettings.DefaultMasterUri, (string?)JObject.Parse(File.ReadAllText(MacPaths.SettingsFile))["URI"]);

        settings = new SettingsWindow(main);
        settings.Show();
        boxes = MacTestApp.Find<TextBox>(settings);
        // A refused save shows a dialog and leaves MacSettings.MasterUri at the default. The
        // window stays open, so the same boxes are edited again below, and the padded name typed
        // here is still in place for the next save.
        boxes[0].Text = "https://evil.example/";
        boxes[1].Text = " Till 7 ";
        MacTestApp.Click(settings, "Save");
        var (dialog, text) = MacTestApp.Dialog(settings);
        Assert.Contains("Address not allowed", text);
        Assert.Equal(MacSettings.DefaultMasterUri, MacSettings.MasterUri);
        dialog.Close();

        // A bare host name is accepted and stored with the https scheme and a trailing slash
        // added. The workstation name is stored trimmed, and the Full screen toggle is stored as
        // StartMode Fullscreen.
        boxes[0].Text = "pos.till.example";
        MacTestApp.Find<ToggleButton>(settings).First(button => Equals(button.Content, "Full screen"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        MacTestApp.Click(settings, "Save");

        var stored = JObject.Parse(File.ReadAllText(MacPaths.SettingsFile));
        Assert.Equal("https://pos.till.example/", (string?)stored["URI"]);
        Assert.Equal("Till 7", (string?)stored["WorkStation"]);
        Assert.Equal("Fullscreen", (string?)stored["StartMode"]);
        // A successful save hides the window. The test runs the queued UI jobs before checking
        // that the main browser moved to the new address.
        Assert.False(settings.IsVisible);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("https://pos.till.example/", main.Browser.Address);
    }

    [AvaloniaFact]
    public void PrintersWindowRefusesARuleItCannotRead()
    {
        MacServices.Printers.PrinterRules = "Bar = raw";
        var window = new PrintersWindow(network: true, usb: false);
        window.Show();
        // The rules editor is taken as the first box that accepts Return. A route word the parser
        // cannot read makes Save show an error and keeps the stored rules unchanged.
        MacTestApp.Find<TextBox>(window).First(box => box.AcceptsReturn).Text = "Bar = nowhere";
        MacTestApp.Click(window, "Save Rules");
        var (dialog, text) = MacTestApp.Dialog(window);
        Assert.Contains("'nowhere' is not a route", text);
        Assert.Equal("Bar = raw", MacServices.Printers.PrinterRules);
        dialog.Close();
    }

    [AvaloniaFact]
    public void PhonePairingShowsTheKeyAndReplacesIt()
    {
        var window = new PhonePrintingWindow();
        window.Show();
        var key = MacServices.Pairing.CurrentKey;
        // Single proves that exactly one box shows the current key. That same control must show
        // the new key after replacement, so the window updates it in place.
        var shown = MacTestApp.Find<TextBox>(window).Single(box => box.Text == key);

        // The ellipsis button only asks; the key changes only after the dialog's own Replace Key
        // button is clicked.
        MacTestApp.Click(window, "Replace Key…");
        var (dialog, text) = MacTestApp.Dialog(window);
        Assert.Contains("Replace the pairing key?", text);
        MacTestApp.Click(dialog, "Replace Key");

        Assert.NotEqual(key, MacServices.Pairing.CurrentKey);
        Assert.Equal(MacServices.Pairing.CurrentKey, shown.Text);
    }

    [AvaloniaFact]
    public void FindStartsAFreshSearchWhenTheQueryIsEdited()
    {
        var window = new MainWindow();
        window.Show();
        window.Browser.Address = "data:text/plain,apple apple apple";
        Dispatcher.UIThread.RunJobs();
        var bar = MacTestApp.Find<FindBar>(window).Single();
        var box = MacTestApp.Find<TextBox>(bar).Single();
        // Reads the match counter, found as the text block containing " of ", such as "2 of 3".
        string Count() => MacTestApp.Find<TextBlock>(bar).Single(block => block.Text?.Contains(" of ") == true).Text!;

        bar.Open();
        box.Text = "apple";
        Dispatcher.UIThread.RunJobs();
        bar.Next();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("2 of 3", Count());

        // Editing the query restarts at the first match. The uppercase query still finds all
        // three, so matching ignores case, and the position drops from 2 back to 1.
        box.Text = "APPLE";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("1 of 3", Count());
    }

    [AvaloniaFact]
    public async Task MainWindowGivesIdentityAndTheBridgeOnlyToItsOwnPages()
    {
        var window = new MainWindow();
        // The bridge object is registered as soon as the window is built, before any page loads.
        // The two navigations below test its handler.
        var native = window.Browser.JavascriptObjects["__obbeRoNative"];
        Assert.IsType<ObbeRoBridge>(native.Target);

        // On this address the main frame gets the script defining window.obbero, and its request
        // carries the version header. The handler runs the callback and returns its result.
        window.Browser.Address = "https://pos.till.example/pos";
        Dispatcher.UIThread.RunJobs();
        var frame = window.Browser.Cef!.GetMainFrame()!;
        Assert.Contains(frame.Scripts, script => script.Contains("window.obbero"));
        Assert.Equal(App.Version, frame.Request!.GetHeaderMap()[IdentityHeaders.VersionHeader]);
        Assert.Equal("answer", await native.Handler!(() => "answer"));

        // On a foreign host neither the script nor any header is added, and the same handler
        // throws InvalidOperationException instead of running the callback.
        window.Browser.Address = "https://other.example/";
        Dispatcher.UIThread.RunJobs();
        frame = window.Browser.Cef!.GetMainFrame()!;
        Assert.Empty(frame.Scripts);
        Assert.Empty(frame.Request!.GetHeaderMap());
        await Assert.ThrowsAsync<InvalidOperationException>(() => native.Handler!(() => "answer"));
    }
}
