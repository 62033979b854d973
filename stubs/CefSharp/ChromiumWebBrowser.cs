// Stand-in for CefSharp's WinForms and OffScreen browsers, which are not served here: the members
// the Windows app calls and nothing more. The WinForms control is an empty panel that keeps its
// handlers; no page is loaded or shown, and the offscreen browser writes no PDF.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.Web;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public ChromiumWebBrowser(string address)
        {
            Dock = DockStyle.Fill;
        }

        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IFindHandler FindHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public void Load(string url)
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        public void SetAsPopup()
        {
        }
    }
}

namespace CefSharp.OffScreen
{
    public class ChromiumWebBrowser : IDisposable
    {
        public ChromiumWebBrowser(HtmlString html)
        {
        }

        public Task WaitForInitialLoadAsync()
        {
            return Task.CompletedTask;
        }

        public Task<bool> PrintToPdfAsync(string path)
        {
            return Task.FromResult(false);
        }

        public void Dispose()
        {
        }
    }
}
