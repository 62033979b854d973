using CefSharp.OffScreen;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Web;

namespace ObbeRo.includes.printing.HtmlToPDF
{
    /// <summary>
    /// Renders HTML offscreen and writes it as a PDF under the relative "temp" folder.
    /// </summary>
    public class Print
    {
        TaskCompletionSource<object> HtmlHasRendered;

        private string pdfFileName;
        private string PdfFileName
        {
            get { return this.pdfFileName; }
            set
            {
                this.pdfFileName = value;
            }
        }

        /// <summary>
        /// This path is relative, so it resolves against the process's current directory.
        /// </summary>
        const string TEMPDIR = "temp";
        public Print(string pdfFileName)
        {
            this.PdfFileName = String.IsNullOrEmpty(pdfFileName) ? GenerateRandomName() : pdfFileName;

            if (!Directory.Exists(TEMPDIR))
            {
                Directory.CreateDirectory(TEMPDIR);
            }
        }

        public async Task<String> FromHtml(string html)
        {
            // Create an Offscreen (windowless) Chromium Browser
            // The optional parameter 'browserSettings' can be used to 
            // specify BrowserSettings that will be applied the underlying
            // CefBrowser instance, look at the overloaded constructor.

            using (var browser = new ChromiumWebBrowser(new HtmlString(html)))
            {
                await browser.WaitForInitialLoadAsync();
                // The fixed 280 ms pause gives the page time to render after the initial load,
                // before printing.
                Thread.Sleep(280);
                // Invalid file-name characters become '_'. For example, "a/b" becomes "a_b.pdf".
                string fileName = this.PdfFileName;
                foreach (var invalidChar in Path.GetInvalidFileNameChars())
                {
                    fileName = fileName.Replace(invalidChar, '_');
                }
                fileName = fileName + ".pdf";
                // The full path stays right after a save dialog moves the current directory.
                string path = Path.GetFullPath(Path.Combine(TEMPDIR,fileName));
                string baseDir = Path.GetFullPath(TEMPDIR).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Rejects any name whose full path would resolve outside the temp folder.
                if (!Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Invalid PDF file name.");
                }
                if (!await browser.PrintToPdfAsync(path))
                {
                    throw new InvalidOperationException("The PDF could not be written.");
                }

                return path;
            }
        }

        private string GenerateRandomName()
        {
            var random = new Random();
            // The result looks like "24-05-17-09-31-42-000137", to the second.
            return String.Format("{0}-000{1}", DateTime.Now.ToString("yy-MM-dd-HH-mm-ss"), random.Next(10, 300));
        }
    }
}
