// Stand-in for CefGlue's Avalonia browser control (Xilium.CefGlue.Avalonia), which is not served
// here. It is a plain Avalonia control that shows the address it is given in place of the page;
// setting Address reports the load as Chromium would: LoadStart, LoadEnd and TitleChanged.
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Xilium.CefGlue.Common;
using Xilium.CefGlue.Common.Events;
using Xilium.CefGlue.Common.Handlers;

namespace Xilium.CefGlue.Avalonia;

public class AvaloniaCefBrowser : Decorator, IDisposable
{
    private readonly TextBlock page = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.DimGray,
    };

    private string address = string.Empty;

    public AvaloniaCefBrowser()
    {
        UnderlyingBrowser = new CefBrowser(this);
        Child = page;
    }

    protected CefBrowser? UnderlyingBrowser { get; }

    public string Address
    {
        get => address;
        set
        {
            address = value;
            UnderlyingBrowser!.Navigate(value, remember: true);
        }
    }

    public RequestHandler? RequestHandler { get; set; }
    public ContextMenuHandler? ContextMenuHandler { get; set; }
    public KeyboardHandler? KeyboardHandler { get; set; }
    public FindHandler? FindHandler { get; set; }

    public event LoadStartEventHandler? LoadStart;
    public event LoadEndEventHandler? LoadEnd;
    public event LoadErrorEventHandler? LoadError;
    public event TitleChangedEventHandler? TitleChanged;

    /// <summary>The objects registered for page script, by name, with their call handlers.</summary>
    internal Dictionary<string, (object Target, MethodCallHandler? Handler)> JavascriptObjects { get; } = new();

    public void RegisterJavascriptObject(object targetObject, string name, MethodCallHandler? methodHandler = null)
        => JavascriptObjects[name] = (targetObject, methodHandler);

    /// <summary>There are no developer tools without Chromium.</summary>
    public void ShowDeveloperTools()
    {
    }

    public void GoBack() => UnderlyingBrowser!.GoBack();
    public void GoForward() => UnderlyingBrowser!.GoForward();
    public void Reload() => UnderlyingBrowser!.Reload();

    public void Dispose()
    {
        LoadStart = null;
        LoadEnd = null;
        LoadError = null;
        TitleChanged = null;
    }

    internal void Report(CefFrame frame)
    {
        address = frame.Url;
        LoadStart?.Invoke(this, new LoadStartEventArgs(frame));
        page.Text = frame.Url;
        LoadEnd?.Invoke(this, new LoadEndEventArgs(frame));
        // A page without a title of its own is titled with its address, as Chromium does.
        TitleChanged?.Invoke(this, frame.Url);
    }
}
