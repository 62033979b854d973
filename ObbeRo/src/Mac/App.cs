/*
 * Sets up the Avalonia application: it names the app, applies the Fluent theme and builds the
 * macOS app menu in Initialize. It keeps that menu in a static field and opens the main window
 * once the framework finishes starting. Menu items hold no window and act on the main window only
 * when clicked. OfferRestartToUpdate appends to the stored menu, so it only works after Initialize
 * has run.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Themes.Fluent;
using ObbeRo.Mac.Updates;
using ObbeRo.Mac.Windows;
using System.Reflection;
using Avalonia.Controls;

namespace ObbeRo.Mac;

internal sealed class App : Application
{
    public static readonly bool IsSignedForRelease = true;

    private static NativeMenu? appMenu;
    private static NativeMenuItem? restartToUpdate;

    public static string Version
    {
        get
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version is null)
            {
                return "0.0.0";
            }

            return version.Revision == 0 ? version.ToString(3) : version.ToString();
        }
    }

    public override void Initialize()
    {
        Name = "GARNOTIA";
        Styles.Add(new FluentTheme());

        NativeMenu menu = new();
        menu.Add(Item("About GARNOTIA", null, window => MessageDialog.Tell(window, "GARNOTIA", "GARNOTIA " + Version + "\n© 2026 Evrara Microsystems")));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Settings…", new KeyGesture(Key.OemComma, KeyModifiers.Meta), window => window.OpenSettings()));
        menu.Add(Item("Check for Updates…", null, window => MacUpdater.CheckNow(window)));

        NativeMenu.SetMenu(this, menu);
        appMenu = menu;
    }

    public static void OfferRestartToUpdate()
    {
        // Before Initialize there is no menu to add to, and once the item is stored later calls do
        // nothing, so the entry appears at most once.
        if (appMenu is null || restartToUpdate is not null)
        {
            return;
        }

        restartToUpdate = Item(
            "Restart to Install Update…",
            null,
            window => MacUpdater.CheckNow(window));
        appMenu.Add(restartToUpdate);
    }

    // macOS gets its menus here, not from each window's resources: the bar is app-wide, so the
    // work happens in the main window rather than through a view model.
    private static NativeMenuItem Item(string header, KeyGesture? gesture, Action<MainWindow> action)
    {
        NativeMenuItem item = new(header) { Gesture = gesture };
        item.Click += (_, _) =>
        {
            // The window is looked up at click time, so items built before the main window exists
            // still reach it; with no main window the click is ignored.
            MainWindow? window = (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
            if (window != null)
            {
                action(window);
            }
        };
        return item;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
