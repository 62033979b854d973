using CefSharp;
using CefSharp.Handler;

namespace ObbeRo.includes.Browser.Handlers;

/// <summary>
/// Hands every request, from every frame, to the one CustomResourceRequestHandler, which adds the
/// identity headers where they belong.
/// </summary>
public class CustomRequestHandler : RequestHandler
{
    private static readonly CustomResourceRequestHandler resourceRequestHandler = new CustomResourceRequestHandler();

    protected override IResourceRequestHandler GetResourceRequestHandler(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        IFrame frame,
        IRequest request,
        bool isNavigation,
        bool isDownload,
        string requestInitiator,
        ref bool disableDefaultHandling
    )
    {
        return resourceRequestHandler;
    }
}
