using CefSharp;
using System;
using System.Windows.Forms;

namespace ObbeRo.includes.Browser.Handlers
{
    /// <summary>
    /// Shows a page's alert and confirm as message boxes owned by the browser's window, like the
    /// bridge's own confirm. Prompts and leave-page questions keep CEF's default dialogs.
    /// </summary>
    public class JSHandler : IJsDialogHandler
    {
        public bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            if (dialogType == CefJsDialogType.Prompt)
                return false;

            // The callback arrives on a CEF thread; the box is shown on the UI thread and answers
            // CEF from there once the user closes it.
            var control = (Control)chromiumWebBrowser;
            control.BeginInvoke(new Action(() =>
            {
                var owner = control.FindForm();
                if (dialogType == CefJsDialogType.Confirm)
                {
                    var res = MessageBox.Show(owner, messageText, "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    callback.Continue(res == DialogResult.Yes);
                }
                else
                {
                    MessageBox.Show(owner, messageText, "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    callback.Continue(true);
                }
            }));

            // True tells CEF the dialog is handled here and the callback will answer it.
            return true;
        }

        public bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback)
        {
            return false;
        }

        public void OnResetDialogs(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public void OnDialogClosed(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
