// Stand-in for CefGlue's Common layer (Xilium.CefGlue.Common), which is not served here: the
// runtime loader, the handler base classes and the browser events, with no Chromium behind them.
namespace Xilium.CefGlue.Common
{
    /// <summary>Answers a page's call into a registered object; the native method is run by
    /// the handler, which returns its result.</summary>
    public delegate Task<object?> MethodCallHandler(Func<object> nativeMethod);

    public static class CefRuntimeLoader
    {
        private static Handlers.BrowserProcessHandler? browserProcessHandler;

        /// <summary>There is no Chromium runtime to start; the settings and flags are accepted as
        /// they are.</summary>
        public static void Initialize(CefSettings? settings = null, KeyValuePair<string, string>[]? flags = null)
        {
        }

        /// <summary>Keeps the handler that would pump Chromium's messages. With no Chromium, no
        /// pump work is ever asked for.</summary>
        private static void Load(Handlers.BrowserProcessHandler handler) => browserProcessHandler = handler;
    }
}

namespace Xilium.CefGlue.Common.Handlers
{
    public abstract class BrowserProcessHandler
    {
        protected virtual void OnScheduleMessagePumpWork(long delayMs)
        {
        }
    }

    public abstract class KeyboardHandler
    {
        protected virtual bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event, out bool isKeyboardShortcut)
        {
            isKeyboardShortcut = false;
            return false;
        }
    }

    public abstract class ContextMenuHandler
    {
        protected virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
        }

        protected virtual bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
            => false;
    }

    public abstract class RequestHandler
    {
        protected virtual CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame, CefRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) => null;

        internal CefResourceRequestHandler? ResourceRequestHandler(CefBrowser browser, CefFrame frame, CefRequest request, ref bool disableDefaultHandling)
            => GetResourceRequestHandler(browser, frame, request, true, false, string.Empty, ref disableDefaultHandling);
    }

    public abstract class FindHandler
    {
        protected virtual void OnFindResult(CefBrowser browser, int identifier, int count, CefRectangle selectionRect, int activeMatchOrdinal, bool finalUpdate)
        {
        }

        internal void FindResult(CefBrowser browser, int identifier, int count, CefRectangle selectionRect, int activeMatchOrdinal, bool finalUpdate)
            => OnFindResult(browser, identifier, count, selectionRect, activeMatchOrdinal, finalUpdate);
    }
}

namespace Xilium.CefGlue.Common.Events
{
    public delegate void LoadStartEventHandler(object sender, LoadStartEventArgs e);
    public delegate void LoadEndEventHandler(object sender, LoadEndEventArgs e);
    public delegate void LoadErrorEventHandler(object sender, LoadErrorEventArgs e);
    public delegate void TitleChangedEventHandler(object sender, string title);

    public sealed class LoadStartEventArgs(CefFrame frame) : EventArgs
    {
        public CefFrame Frame { get; } = frame;
    }

    public sealed class LoadEndEventArgs(CefFrame frame) : EventArgs
    {
        public CefFrame Frame { get; } = frame;
    }

    public sealed class LoadErrorEventArgs(CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl) : EventArgs
    {
        public CefFrame Frame { get; } = frame;
        public CefErrorCode ErrorCode { get; } = errorCode;
        public string ErrorText { get; } = errorText;
        public string FailedUrl { get; } = failedUrl;
    }
}

namespace Xilium.CefGlue.BrowserProcess
{
    public static class CefSubProcess
    {
        /// <summary>Chromium starts this executable again in another role (--type=...). The
        /// stand-in starts none, so such a process has nothing to do and ends; any other start
        /// goes on.</summary>
        public static int Run(string[] args, bool exitWhenDone)
        {
            if (!Array.Exists(args, arg => arg.StartsWith("--type=", StringComparison.Ordinal)))
            {
                return -1;
            }

            if (exitWhenDone)
            {
                Environment.Exit(0);
            }
            return 0;
        }
    }
}
