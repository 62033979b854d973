/*
 * Maps keystrokes in the browser to window and find-bar commands before the page receives them.
 * OnPreKeyEvent checks raw key-down events against a fixed set of key and modifier combinations
 * and picks at most one action from the window or find bar. It queues that action on the window's
 * thread and reports the key as handled. OnKeyEvent handles nothing, so any unmatched key reaches
 * the page.
 */
using CefSharp;
using System.Windows.Forms;

namespace ObbeRo.includes.Browser.Handlers
{
    internal class KeyBoardHandler : IKeyboardHandler
    {
        private readonly GARNOTIA window;
        private readonly FindBar findBar;

        public KeyBoardHandler(GARNOTIA window, FindBar findBar)
        {
            this.window = window;
            this.findBar = findBar;
        }

        /// <summary>
        /// These are Windows virtual-key codes, compared against windowsKeyCode.
        /// </summary>
        private const int KeyLeft = 0x25;
        private const int KeyRight = 0x27;
        private const int KeyF = 0x46;
        private const int KeyH = 0x48;
        private const int KeyP = 0x50;
        private const int KeyR = 0x52;
        private const int KeyF3 = 0x72;
        private const int KeyF5 = 0x74;
        private const int KeyF11 = 0x7A;

        public bool OnKeyEvent(
            IWebBrowser browserControl,
            IBrowser browser,
            KeyType type,
            int windowsKeyCode,
            int nativeKeyCode,
            CefEventFlags modifiers,
            bool isSystemKey)
            => false;

        public bool OnPreKeyEvent(
            IWebBrowser browserControl,
            IBrowser browser,
            KeyType type,
            int windowsKeyCode,
            int nativeKeyCode,
            CefEventFlags modifiers,
            bool isSystemKey,
            ref bool isKeyboardShortcut)
        {
            // Only raw key-down events are matched, so key-up and character events for the same
            // press fall through and trigger nothing.
            if (type != KeyType.RawKeyDown)
                return false;

            bool ctrl = modifiers.HasFlag(CefEventFlags.ControlDown);
            bool shift = modifiers.HasFlag(CefEventFlags.ShiftDown);
            bool alt = modifiers.HasFlag(CefEventFlags.AltDown);
            // These are exact modifier sets: Ctrl+Shift+F is not ctrlOnly, so it does not open the
            // find bar and passes to the page.
            bool ctrlOnly = ctrl && !shift && !alt;
            bool altOnly = alt && !ctrl && !shift;
            bool plain = !ctrl && !shift && !alt;

            MethodInvoker action = null;
            if (windowsKeyCode == KeyF && ctrlOnly) action = findBar.Open;
            else if (windowsKeyCode == KeyF3 && !ctrl && !alt && findBar.IsOpen) action = shift ? (MethodInvoker)findBar.Previous : findBar.Next;
            else if (windowsKeyCode == KeyH && ctrlOnly) action = window.GoHome;
            else if (windowsKeyCode == KeyLeft && altOnly) action = window.GoBack;
            else if (windowsKeyCode == KeyRight && altOnly) action = window.GoForward;
            else if ((windowsKeyCode == KeyF5 && plain) || (windowsKeyCode == KeyR && ctrlOnly)) action = window.ReloadPage;
            else if (windowsKeyCode == KeyF11 && plain) action = window.ToggleFullScreen;
            else if (windowsKeyCode == KeyP && ctrlOnly) action = window.PrintPage;

            if (action == null)
                return false;

            // BeginInvoke posts the action to the window's thread rather than running it on the
            // thread that raised the key event, and it does not wait for the action to finish.
            window.BeginInvoke(action);

            // Returning true consumes the key, so the page never sees a shortcut the application
            // handled.
            return true;
        }
    }
}
