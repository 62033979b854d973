/*
 * Replaces the browser's context menu with a short custom one and carries out its commands.
 * OnBeforeContextMenu builds the menu from the edit state at the clicked spot, and
 * OnContextMenuCommand matches the chosen id against the same constants to run the frame or
 * browser action.
 */
using CefSharp;
using System.Windows.Forms;

namespace ObbeRo.Browser.Handlers
{
    class MenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// These ids are cast to CefMenuCommand when the menu is built and cast back to int when a
        /// command arrives, so both methods must use these same constants.
        /// </summary>
        private const int reload = 6846;
        private const int goToHome = 6847;
        private const int goBack = 6848;
        private const int goForward = 6849;
        private const int cut = 6850;
        private const int copy = 6851;
        private const int paste = 6852;

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Clearing first removes every default item, so only the items added below appear.
            model.Clear();
            if (parameters.EditStateFlags.HasFlag(ContextMenuEditState.CanCut)) model.AddItem((CefMenuCommand)cut, "Cut");
            if (parameters.EditStateFlags.HasFlag(ContextMenuEditState.CanCopy)) model.AddItem((CefMenuCommand)copy, "Copy");
            if (parameters.EditStateFlags.HasFlag(ContextMenuEditState.CanPaste)) model.AddItem((CefMenuCommand)paste, "Paste");
            // Because the model was just cleared, the count is nonzero only when at least one edit
            // item was added, so a page with nothing to cut, copy or paste never starts its menu
            // with a separator.
            if (model.Count > 0) model.AddSeparator();
            model.AddItem((CefMenuCommand)reload, "Refresh");
            model.AddItem((CefMenuCommand)goBack, "Go Back");
            model.AddItem((CefMenuCommand)goForward, "Go Forward");
        }

        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // Each id is checked on its own, so an id that matches none of the constants runs
            // nothing.
            if ((int)commandId == cut) frame.Cut();
            if ((int)commandId == copy) frame.Copy();
            if ((int)commandId == paste) frame.Paste();
            if ((int)commandId == reload)
            {
                browser.Reload();
            }
            if ((int)commandId == goBack) browser.GoBack();
            if ((int)commandId == goForward) browser.GoForward();
            return false;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame) { }

        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
    }
}
