using CefSharp;
using CefSharp.WinForms;
using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ObbeRo.Browser.Handlers
{
    /// <summary>
    /// Hosts each popup in its own GARNOTIAForm with a fresh ChromiumWebBrowser, and keeps popups from
    /// closing themselves through DoClose.
    /// </summary>
    public class LifeSpanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// The newest popup's loading image. Each popup's timer hides its own image.
        /// </summary>
        public static PictureBox loadingPicture = new PictureBox();

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {

            newBrowser = null;

            ChromiumWebBrowser chromiumBrowser = null;

            ChromiumWebBrowser chromiumWebBrowser = (ChromiumWebBrowser)browserControl;
            int left = windowInfo.X;
            int top = windowInfo.Y;
            // CEF reports an unspecified size as Int32.MinValue, so 700 by 800 is used as the
            // requested size in that case.
            int windowWidth = windowInfo.Width == Int32.MinValue ? 700 : windowInfo.Width;
            int windowHeight = windowInfo.Height == Int32.MinValue ? 800 : windowInfo.Height;
            // Every size is scaled by 1.75. The default 700 by 800 becomes 1225 by 1400.
            windowWidth = (int)(windowWidth * 1.75);
            windowHeight = (int)(windowHeight * 1.75);
            bool modal = false;
            // A popup narrower than 900 pixels after scaling (a requested width below about 515)
            // gets a fixed dialog border and no maximize box.
            if (windowWidth < 900)
            {
                modal = true;
            }

            // The popup form and control must be created on the UI thread that owns the parent
            // browser. Invoke blocks, so chromiumBrowser is set before newBrowser takes it below.
            chromiumWebBrowser.Invoke(new Action(() =>
            {
                var owner = chromiumWebBrowser.FindForm();
                chromiumBrowser = new ChromiumWebBrowser(targetUrl) { LifeSpanHandler = this, Name = "brs", JsDialogHandler = new includes.Browser.Handlers.JSHandler(), MenuHandler = new MenuHandler(), LoadHandler = new PopupHandler() };
                chromiumBrowser.SetAsPopup();
                chromiumBrowser.CreateControl();
                var frm = new GARNOTIAForm() { Width = windowWidth, Height = windowHeight, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, BackColor = Color.White, MaximizeBox = !modal, FormBorderStyle = modal ? FormBorderStyle.FixedDialog : FormBorderStyle.SizableToolWindow, Text = targetFrameName };
                Point point = new Point(80, 20);
                try
                {
                    // Centers the 96-pixel image horizontally and puts it 80 pixels above the
                    // vertical center. A 1225 by 1400 form gives (564, 620).
                    point = new Point(frm.Width / 2 - (96 / 2), ((frm.Height / 2) - (96 - 16)));
                }
                catch (Exception ex)
                {

                }
                loadingPicture = new PictureBox
                {
                    BackColor = Color.White,
                    BackgroundImageLayout = ImageLayout.Center,
                    Image = Properties.Resources.loading_img_light,
                    Location = point,
                    Name = "pictureBox1",
                    Size = new Size(84, 84),
                    TabIndex = 0,
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    TabStop = false
                };
                var popupPicture = loadingPicture;
                // An owned form stays above its owner and is closed along with it.
                owner.AddOwnedForm(frm);
                frm.Controls.Add(loadingPicture);
                frm.Controls.Add(chromiumBrowser);
                frm.Show();
                // When loading finishes, the image is hidden 80 ms later through a one-shot timer
                // and then disposed.
                chromiumBrowser.LoadingStateChanged += (o, args) =>
                {
                    if (!args.IsLoading)
                        chromiumBrowser.Invoke(new MethodInvoker(() =>
                        {
                            Timer t = new Timer();
                            if (popupPicture.Visible == true)
                            {
                                t.Interval = 80;
                                t.Start();
                                t.Tick += (b, c) =>
                                {
                                    t.Stop();
                                    popupPicture.Visible = false;
                                    popupPicture.Dispose();
                                };
                            }
                        }));

                };

                var rect = chromiumBrowser.ClientRectangle;
                // This makes CEF render the popup inside the WinForms control's window instead of
                // a native top-level window.
                windowInfo.SetAsChild(chromiumBrowser.Handle, rect.Left, rect.Top, rect.Right, rect.Bottom);
            }));

            newBrowser = chromiumBrowser;

            // Returning false lets CEF go on creating the popup, using the supplied newBrowser and
            // windowInfo.
            return false;
        }

        // Is called after the new WebBrowser has been created.
        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // The default return value is false. After the popup window has been created, it takes
            // complete control over the host window and must choose when to destroy it (DoClose).
            // Return false to destroy the window now or return true to handle DoClose yourself.
            return true;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
            // Is called just before a popup window is destroyed, allowing for last minute cleanup.
        }
    }
}
