/*
 * Hosts the app's main browser window, which shows a CEF browser pointed at the configured master
 * address inside a dock layout with a find bar above it. The constructor applies saved size and
 * position, registers a native JavaScript bridge object and injects the bridge script into
 * qualifying main-frame loads. It also replaces main-frame load failures with a generated error
 * page, keeps the window title in step with the page, and installs the native Edit, Go and View
 * menus. Placement is written back on closing, and the Go menu can be rebuilt later through
 * RefreshMenu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Events;
using ObbeRo.Mac.Browser;
using ObbeRo.Mac.Updates;
using ObbeRo.Core;
using static ObbeRo.Mac.MacSettings;

namespace ObbeRo.Mac.Windows;

internal sealed class MainWindow : Window
{

    private const string BridgeObjectName = "__obbeRoNative";
    /// <summary>
    /// Read once, when the type is initialized, from an embedded resource; every qualifying page
    /// load reuses this same script text.
    /// </summary>
    private static readonly string BridgeScript = ReadBridgeScript();

    public GarnotiaBrowser Browser { get; }
    /// <summary>
    /// Kept as a field so FillGoMenu can clear and refill the same menu instance that is already
    /// attached to the menu bar.
    /// </summary>
    private readonly NativeMenu go = new();
    private readonly FindBar find;

    public MainWindow()
    {
        Title = "GARNOTIA";
        Width = 1280;
        Height = 820;
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Must follow the MinWidth and MinHeight assignments, because the restore clamps the saved
        // size against them; a saved size overrides the 1280×820 defaults.
        RestorePlacement();
        Icon = new WindowIcon(new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ObbeRo.Mac.obbero-icon.png")!));
        Browser = new GarnotiaBrowser
        {
            Address = MasterUri,
            RequestHandler = new IdentityRequestHandler(MacServices.Headers),
            ContextMenuHandler = new PageMenu()
        };
        // Calls from page script are routed through CallOffTheUiThread together with the browser's
        // address, which the lambda reads at the time of each call.
        Browser.RegisterJavascriptObject(new ObbeRoBridge(this), BridgeObjectName, call => ObbeRoBridge.CallOffTheUiThread(call, Browser.Address));
        // Runs at both load start and load end, so a qualifying main-frame load executes the
        // bridge script twice.
        Browser.LoadStart += (_, e) => InstallBridge(e.Frame);
        Browser.LoadEnd += (_, e) => InstallBridge(e.Frame);
        Browser.LoadError += ShowLoadError;
        // The update is posted to the UI thread before the Title property is set; a blank or
        // whitespace page title falls back to the fixed default title.
        Browser.TitleChanged += (_, title) => Dispatcher.UIThread.Post(() => Title = string.IsNullOrWhiteSpace(title) ? "GARNOTIA" : title);
        find = new FindBar(Browser);
        // Keys pressed inside the page reach the same find and home actions as the menus, so the
        // find bar has to exist before this line.
        Browser.KeyboardHandler = new PageKeys(find.Open, GoHome);
        var layout = new global::Avalonia.Controls.DockPanel();
        // The find bar is docked at the top and the browser is added last, so the browser fills
        // the remaining space.
        DockPanel.SetDock(find, global::Avalonia.Controls.Dock.Top);
        layout.Children.Add(find);
        layout.Children.Add(Browser);
        Content = layout;
        NativeMenu.SetMenu(this, BuildMenu());
        Closing += (_, _) => SavePlacement();
        if (StartMode == "Fullscreen")
        {
            WindowState = WindowState.FullScreen;
        }
        Opened += (_, _) => MacUpdater.CheckSoon(this);
    }

    public void RefreshMenu() => FillGoMenu();

    public void GoHome() => Browser.Address = MasterUri;

    public void OpenSettings() => new SettingsWindow(this).ShowDialog(this);
    private static void InstallBridge(CefFrame frame)
    {
        // Only the top-level frame gets the bridge, and only when ReceivesIdentity accepts its
        // URL; subframes and other addresses get no script.
        if (frame.IsMain && ObbeRo.Core.Browser.MasterUri.ReceivesIdentity(frame.Url))
        {
            frame.ExecuteJavaScript(BridgeScript, "obbero://bridge.js", 0);
        }
    }

    private void ShowLoadError(object sender, LoadErrorEventArgs e)
    {
        // Errors in subframes are ignored, and so is Aborted, which CEF reports when a load is
        // cancelled.
        if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted)
        {
            return;
        }
        var page = ErrorPage.Html((int)e.ErrorCode, e.FailedUrl);
        // The HTML is sent as a base64 data URL, so its characters need no URL escaping.
        e.Frame.LoadUrl("data:text/html;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(page)));
    }

    private NativeMenu BuildMenu()
    {
        var menu = new NativeMenu();
        var edit = new NativeMenu();
        // Edit commands act on whichever frame has focus; the null-conditional calls do nothing
        // when there is no CEF browser or no focused frame yet.
        edit.Add(Item("Undo", new KeyGesture(Key.Z, KeyModifiers.Meta), () => Browser.Cef?.GetFocusedFrame()?.Undo()));
        edit.Add(Item("Redo", new KeyGesture(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift), () => Browser.Cef?.GetFocusedFrame()?.Redo()));
        edit.Add(new NativeMenuItemSeparator());
        edit.Add(Item("Cut", new KeyGesture(Key.X, KeyModifiers.Meta), () => Browser.Cef?.GetFocusedFrame()?.Cut()));
        edit.Add(Item("Copy", new KeyGesture(Key.C, KeyModifiers.Meta), () => Browser.Cef?.GetFocusedFrame()?.Copy()));
        edit.Add(Item("Paste", new KeyGesture(Key.V, KeyModifiers.Meta), () => Browser.Cef?.GetFocusedFrame()?.Paste()));
        edit.Add(Item("Select All", new KeyGesture(Key.A, KeyModifiers.Meta), () => Browser.Cef?.GetFocusedFrame()?.SelectAll()));
        edit.Add(new NativeMenuItemSeparator());
        edit.Add(Item("Find…", new KeyGesture(Key.F, KeyModifiers.Meta), () => find.Open()));
        edit.Add(Item("Find Next", new KeyGesture(Key.G, KeyModifiers.Meta), () => find.Next()));
        edit.Add(Item("Find Previous", new KeyGesture(Key.G, KeyModifiers.Meta | KeyModifiers.Shift), () => find.Previous()));
        menu.Add(new NativeMenuItem("Edit") { Menu = edit });
        FillGoMenu();
        menu.Add(new NativeMenuItem("Go") { Menu = go });
        var view = new NativeMenu();
        view.Add(Item("Full Screen", new KeyGesture(Key.F, KeyModifiers.Control | KeyModifiers.Meta), () =>
            WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen));
        // A page-supplied window.__obbeRoPrintPage is used when present, and the standard
        // window.print is used otherwise.
        view.Add(Item("Print Page…", new KeyGesture(Key.P, KeyModifiers.Meta), () => Browser.Cef?.GetMainFrame()?.ExecuteJavaScript("(window.__obbeRoPrintPage || window.print)()", "obbero://print.js", 0)));
        view.Add(Item("Developer Tools", new KeyGesture(Key.I, KeyModifiers.Meta | KeyModifiers.Alt), () => Browser.ShowDeveloperTools()));
        menu.Add(new NativeMenuItem("View") { Menu = view });
        return menu;
    }

    private void FillGoMenu()
    {
        go.Items.Clear();
        go.Add(Item("Home", new KeyGesture(Key.H, KeyModifiers.Control), GoHome));
        go.Add(Item("Back", new KeyGesture(Key.OemOpenBrackets, KeyModifiers.Meta), () => Browser.GoBack()));
        go.Add(Item("Forward", new KeyGesture(Key.OemCloseBrackets, KeyModifiers.Meta), () => Browser.GoForward()));
        go.Add(Item("Reload", new KeyGesture(Key.R, KeyModifiers.Meta), () => Browser.Reload()));
        var root = MasterUri.Trim('/');
        // The section shortcuts are added only when the master address is a site root.
        if (Core.Browser.MasterUri.IsSiteRoot(MasterUri))
        {
            go.Add(new NativeMenuItemSeparator());
            go.Add(Item("Frontdesk", null, () => Browser.Address = root + "/frontdesk"));
            go.Add(Item("POS", null, () => Browser.Address = root + "/pos"));
            go.Add(Item("Inventory", null, () => Browser.Address = root + "/inventory"));
            go.Add(Item("Backoffice", null, () => Browser.Address = root + "/backoffice"));
            go.Add(Item("Spin", null, () => Browser.Address = root + "/spin"));
            go.Add(Item("HR", null, () => Browser.Address = root + "/hr"));
        }
    }

    /// <summary>
    /// A null gesture gives a menu entry with no keyboard shortcut.
    /// </summary>
    private static NativeMenuItem Item(string header, KeyGesture? gesture, Action action)
    {
        var item = new NativeMenuItem(header) { Gesture = gesture };
        item.Click += (_, _) => action();
        return item;
    }

    private void RestorePlacement()
    {
        var saved = WindowPlacement;
        if (saved is null)
        {
            return;
        }
        // For example, a saved width of 600 is raised to the 800 minimum.
        Width = Math.Max(MinWidth, saved.Width);
        Height = Math.Max(MinHeight, saved.Height);
        var position = new PixelPoint(saved.X, saved.Y);
        // The position is applied only after the window opens, and only when it lies inside some
        // screen's working area; otherwise the window stays centered on screen.
        Opened += (_, _) =>
        {
            if (Screens.All.Any(screen => screen.WorkingArea.Contains(position)))
            {
                Position = position;
            }
        };
    }

    private void SavePlacement()
    {
        // Full-screen, maximized and minimized sizes are never stored, so the last normal
        // placement is kept.
        if (WindowState != WindowState.Normal)
        {
            return;
        }
        // Width and height are truncated to whole numbers.
        WindowPlacement = new Placement(Position.X, Position.Y, (int)Width, (int)Height);
    }

    private static string ReadBridgeScript()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ObbeRo.Mac.obbero-bridge.js")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
