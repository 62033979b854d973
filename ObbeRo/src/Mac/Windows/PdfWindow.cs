/*
 * Turns an HTML string into a user-saved PDF. The HTML is written into a unique temporary folder,
 * rendered and printed to PDF in a temporary browser window, and then the user is asked for a
 * destination and the file is copied there. The temporary folder is removed on every exit path
 * through the try block. The second Draw overload prints an existing browser host directly, and
 * both overloads complete through PdfDone, which turns CEF's print callback into a Task<bool>.
 */
using Avalonia.Controls;
using ObbeRo.Mac.Browser;
using Xilium.CefGlue;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ObbeRo.Mac.Windows;

internal static class PdfWindow
{
    public static async Task<PdfResult> Save(Window owner, string html, string fileName)
    {
        // With no name given, a timestamp is used instead; slashes become underscores, so "a/b"
        // gives "a_b.pdf" rather than a subfolder.
        var name = (string.IsNullOrWhiteSpace(fileName) ? $"{DateTime.Now:yy-MM-dd-HHmmss}" : fileName).Replace('/', '_') + ".pdf";
        // A fresh GUID folder for each call keeps concurrent saves from overwriting each other's
        // files.
        var folder = Path.Combine(Path.GetTempPath(), "GARNOTIA Box PDF", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var page = Path.Combine(folder, "page.html");
        var drawn = Path.Combine(folder, name);
        await File.WriteAllTextAsync(page, html);
        try
        {
            if (!await Draw(owner, page, drawn, new CefPdfPrintSettings { PrintBackground = true }))
            {
                return new PdfResult { Success = false, Message = "PDF Printing Failed" };
            }
            // The picker is shown only after the PDF exists, so a print failure never asks for a
            // destination.
            var target = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save PDF",
                SuggestedFileName = name,
                DefaultExtension = "pdf",
                ShowOverwritePrompt = true
            });
            // A cancelled picker, or a location with no local path, yields null and ends the save
            // as aborted.
            var path = target?.TryGetLocalPath();
            if (path is null)
            {
                return new PdfResult { Success = false, Message = "PDF printing aborted" };
            }
            // Overwriting is allowed because the picker has already confirmed any replacement.
            File.Copy(drawn, path, true);
            return new PdfResult { Success = true, Message = "PDF Saved" };
        }
        catch (Exception error)
        {
            await MessageDialog.Tell(owner, "Error", "Printing to PDF failed" + error.Message);
            return new PdfResult { Success = false, Message = "PDF Printing Failed" };
        }
        finally
        {
            // Cleanup runs on success, cancellation and error alike; IOExceptions from the delete
            // are swallowed.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }


    public static async Task<bool> Draw(Window owner, string page, string pdfPath, CefPdfPrintSettings settings)
    {
        var finished = new TaskCompletionSource<bool>();
        // The local file path is turned into a file URI for the browser to load.
        var browser = new GarnotiaBrowser { Address = new Uri(page).AbsoluteUri };
        var window = new Window { Title = "Preparing PDF…", Width = 820, Height = 900, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = browser };
        browser.LoadEnd += (_, e) =>
        {
            if (!e.Frame.IsMain)
            {
                return;
            }
            Dispatcher.UIThread.Post(async () =>
            {
                // Waits a fixed 280 ms after the main frame loads before printing.
                await Task.Delay(280);
                var host = browser.Cef?.GetHost();
                if (host is null)
                {
                    // Without a CEF host there is nothing to print, so the result is false.
                    finished.TrySetResult(false);
                }
                else
                {
                    host.PrintToPdf(pdfPath, settings, new PdfDone(finished));
                }
            });
        };
        window.Show(owner);
        try
        {
            return await finished.Task;
        }
        finally
        {
            // The window is closed and the browser disposed whether printing succeeded, failed or
            // threw.
            window.Close();
            browser.Dispose();
        }
    }

    public static Task<bool> Draw(CefBrowserHost host, string pdfPath, CefPdfPrintSettings settings)
    {
        var finished = new TaskCompletionSource<bool>();
        host.PrintToPdf(pdfPath, settings, new PdfDone(finished));
        return finished.Task;
    }
    private sealed class PdfDone : CefPdfPrintCallback
    {
        private readonly TaskCompletionSource<bool> finished;

        public PdfDone(TaskCompletionSource<bool> finished) => this.finished = finished;

        /// <summary>
        /// TrySetResult keeps a repeated callback from throwing on a task that has already
        /// completed.
        /// </summary>
        protected override void OnPdfPrintFinished(string path, bool ok) => finished.TrySetResult(ok);
    }
}
