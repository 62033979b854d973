using Xilium.CefGlue;
using Xilium.CefGlue.Avalonia;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// The Avalonia browser control, with the underlying cef browser exposed.
/// </summary>
internal sealed class GarnotiaBrowser : AvaloniaCefBrowser
{
    /// <summary>
    /// null until the control has created its cef browser.
    /// </summary>
    public CefBrowser? Cef => UnderlyingBrowser;

    public GarnotiaBrowser() : base()
    {
    }
}
