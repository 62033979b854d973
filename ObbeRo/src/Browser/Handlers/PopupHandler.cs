/*
 * Implements every load callback as an empty method, so a browser given this as its LoadHandler
 * does nothing on frame start, frame end, load errors or loading-state changes.
 */
using CefSharp;

namespace ObbeRo.Browser.Handlers
{
    class PopupHandler : ILoadHandler
    {
        public void OnFrameLoadEnd(IWebBrowser browserControl, FrameLoadEndEventArgs frameLoadEndArgs)
        {

        }

        public void OnFrameLoadStart(IWebBrowser browserControl, FrameLoadStartEventArgs frameLoadStartArgs)
        {

        }

        public void OnLoadError(IWebBrowser browserControl, LoadErrorEventArgs loadErrorArgs)
        {

        }

        public void OnLoadingStateChange(IWebBrowser browserControl, LoadingStateChangedEventArgs loadingStateChangedArgs)
        {

        }
    }
}
