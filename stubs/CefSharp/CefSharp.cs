// Stand-in for CefSharp, which is not served here: a compile surface holding only the types and
// members the Windows app (ObbeRo) calls. It renders nothing and starts no Chromium; on Windows
// the real CefSharp.WinForms and CefSharp.OffScreen packages take its place.
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        public static void Shutdown()
        {
        }
    }

    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
    }

    public interface IWebBrowser
    {
        void Load(string url);
    }

    public static class WebBrowserExtensions
    {
        public static void Back(this IWebBrowser browser)
        {
        }

        public static void Forward(this IWebBrowser browser)
        {
        }

        public static void Reload(this IWebBrowser browser)
        {
        }

        public static void Print(this IWebBrowser browser)
        {
        }

        public static void ShowDevTools(this IWebBrowser browser)
        {
        }

        public static void LoadHtml(this IWebBrowser browser, string html)
        {
            browser.Load(new Web.HtmlString(html).ToDataUriString());
        }

        public static void Find(this IWebBrowser browser, string searchText, bool forward, bool matchCase, bool findNext)
        {
        }

        public static void StopFinding(this IWebBrowser browser, bool clearSelection)
        {
        }
    }

    public interface IBrowser
    {
        void Reload(bool ignoreCache = false);
        void GoBack();
        void GoForward();
    }

    public interface IFrame
    {
        bool IsMain { get; }
        void Cut();
        void Copy();
        void Paste();
    }

    public interface IRequest
    {
        string Url { get; }
        NameValueCollection Headers { get; set; }
    }

    public interface IRequestCallback
    {
    }

    public enum CefReturnValue
    {
        Continue = 1
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface IPopupFeatures
    {
    }

    public interface IBrowserSettings
    {
    }

    public interface IWindowInfo
    {
        int X { get; }
        int Y { get; }
        int Width { get; }
        int Height { get; }
        void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom);
    }

    public enum WindowOpenDisposition
    {
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public enum CefMenuCommand
    {
    }

    [Flags]
    public enum CefEventFlags
    {
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3
    }

    [Flags]
    public enum ContextMenuEditState
    {
        CanCut = 1 << 2,
        CanCopy = 1 << 3,
        CanPaste = 1 << 4
    }

    public interface IContextMenuParams
    {
        ContextMenuEditState EditStateFlags { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
        bool AddSeparator();
    }

    public interface IRunContextMenuCallback
    {
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public enum CefErrorCode
    {
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; }
        public CefErrorCode ErrorCode { get; }
        public string FailedUrl { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    public interface ILoadHandler
    {
        void OnFrameLoadEnd(IWebBrowser chromiumWebBrowser, FrameLoadEndEventArgs frameLoadEndArgs);
        void OnFrameLoadStart(IWebBrowser chromiumWebBrowser, FrameLoadStartEventArgs frameLoadStartArgs);
        void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs);
        void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs);
    }

    public enum KeyType
    {
        RawKeyDown
    }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public interface IFindHandler
    {
        void OnFindResult(IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier, int count, Structs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate);
    }

    public enum CefJsDialogType
    {
        Confirm = 1,
        Prompt
    }

    public interface IJsDialogCallback
    {
        void Continue(bool success, string userInput = "");
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
        bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback);
        void OnResetDialogs(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnDialogClosed(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public class JavascriptResponse
    {
    }

    public interface IJavascriptCallback
    {
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        JavascriptBinding.IJavascriptNameConverter NameConverter { get; set; }
        void Register(string name, object objectToBind, bool isAsync = false);
    }

    /// <summary>Keeps what the app registers; nothing here calls it from a page.</summary>
    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly System.Collections.Generic.Dictionary<string, object> objects = new System.Collections.Generic.Dictionary<string, object>();

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public JavascriptBinding.IJavascriptNameConverter NameConverter { get; set; }

        public void Register(string name, object objectToBind, bool isAsync = false)
        {
            objects[name] = objectToBind;
        }
    }
}

namespace CefSharp.JavascriptBinding
{
    public interface IJavascriptNameConverter
    {
    }
}

namespace CefSharp.Structs
{
    public struct Rect
    {
    }
}

namespace CefSharp.Web
{
    public class HtmlString
    {
        private readonly string html;

        public HtmlString(string html)
        {
            this.html = html;
        }

        public string ToDataUriString()
        {
            return "data:text/html," + Uri.EscapeDataString(html);
        }
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }

        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }

        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }
    }
}
