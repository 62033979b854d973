/*
 * Provides desktop functions to browser script: version, local IP, workstation name, message
 * boxes, menu strip styling, order and bill printing, the cash drawer, PDF export and dev tools.
 * ParentBox must be the main GARNOTIA form, because most methods cast it and use Invoke to run UI
 * work on its thread. Print failures become message boxes here instead of being thrown back to the
 * caller, and PrintBillJson returns whether the bill printed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using ObbeRo.includes.printing.HtmlToPDF;
using System.Net.Sockets;
using System.Drawing.Printing;
using System.Drawing;
using Printing.Classes;
using ObbeRo.Core.Models;
using ObbeRo.Services;

namespace ObbeRo.includes
{
    public class JSObj
    {
        public Form ParentBox;
        public bool isBoxed = true;

        public CefSharp.WinForms.ChromiumWebBrowser theBrowser { get; internal set; }

        public string getVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string getIPAddress()
        {
            // Connecting a UDP socket sends no packet. It only makes the OS choose a route, and
            // LocalEndPoint then holds the address of the interface that route uses. If there is
            // no route, Connect throws and the exception reaches the caller.
            string IP;
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                socket.Connect("8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                IP = endPoint.Address.ToString();
            }
            return IP;
        }

        public string getWorkStation()
        {
            return AppSettings.workStation;
        }

        public void hideMenuStrip()
        {
            try
            {
                // If ParentBox is not a GARNOTIA, this cast throws and the empty catch swallows
                // the error.
                MenuStrip menuStrip = ((GARNOTIA)ParentBox).mainMenuStrip;
                // A strip already hidden leaves the panel as it is.
                if (!menuStrip.Visible) return;
                // The panel grows by the strip's height and moves to the top to fill the space the
                // strip leaves. showMenuStrip reverses exactly this.
                menuStrip.Hide();
                ((GARNOTIA)ParentBox).mainPanel.Height += menuStrip.Height;
                ((GARNOTIA)ParentBox).mainPanel.Top = 0;
            }
            catch (Exception)
            {

            }
        }

        public void showMenuStrip()
        {
            try
            {
                MenuStrip menuStrip = ((GARNOTIA)ParentBox).mainMenuStrip;
                if (menuStrip.Visible) return;
                // The panel gives back the strip's height and starts below it. The early return
                // above keeps repeated calls from shrinking the panel twice.
                menuStrip.Show();
                ((GARNOTIA)ParentBox).mainPanel.Height -= menuStrip.Height;
                ((GARNOTIA)ParentBox).mainPanel.Top = menuStrip.Height;
            }
            catch (Exception)
            {

            }
        }

        public bool confirm(string text)
        {
            // Invoke blocks until the box closes, so res holds the answer when the return line
            // runs. It starts at 0 (None), so any result except Yes gives false.
            DialogResult res = 0;
            ParentBox.Invoke(new Action(() =>
            {
                res = MessageBox.Show(text, "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            }));

            return res == DialogResult.Yes;
        }
        public void warning(string text)
        {
            ParentBox.Invoke(new Action(() =>
            {
                MessageBox.Show(text, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        }

        public void error(string text)
        {
            ParentBox.Invoke(new Action(() =>
            {
                MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }

        public void ToolStripBG(int r, int g, int b)
        {
            ParentBox.Invoke(new Action(() =>
            {
                ((GARNOTIA)ParentBox).mainMenuStrip.BackColor = Color.FromArgb(r, g, b);
            }));
        }

        public void ToolStripColor(int r, int g, int b)
        {
            // The strip and each item are colored on the UI thread.
            ParentBox.Invoke(new Action(() =>
            {
                ((GARNOTIA)ParentBox).mainMenuStrip.ForeColor = Color.FromArgb(r, g, b);
            }));
            // Each top-level item is colored in its own Invoke call, while the loop itself walks
            // the Items collection on the calling thread.
            foreach (ToolStripMenuItem item in ((GARNOTIA)ParentBox).mainMenuStrip.Items)
            {
                ((GARNOTIA)ParentBox).Invoke(new Action(() =>
                {
                    item.ForeColor = Color.FromArgb(r, g, b);
                }));
            }
        }

        public async Task PrintOrderJson(string jsonString)
        {
            try
            {
                // Every failure, including bad JSON, ends in a message box and nothing is thrown
                // to the caller. Printer and invalid-operation errors show their own message; all
                // other errors show a fixed text.
                var orderPrint = JsonConvert.DeserializeObject<OrderPrint>(jsonString);
                await PrintUtils.PrintOrder(orderPrint);
            }
            catch (InvalidPrinterException ex)
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message, "Error Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
            catch (InvalidOperationException ex)
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message, "Error Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
            catch
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show("Print Request Failed", "Error Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
        }

        public bool OpenCashDrawer(string printerName)
        {
            return PrintingServices.OpenCashDrawer(printerName);
        }

        public async Task<bool> PrintBillJson(string jsonString)
        {
            // An empty request returns false before any parsing or printing.
            if (string.IsNullOrEmpty(jsonString))
            {
                MessageBox.Show("Invalid Print Request");
                return false;
            }

            // billPrint is declared outside the try so the cash-drawer step after it can read the
            // parsed bill.
            BillPrint billPrint;
            // Every catch below shows its box and returns false, so the drawer step runs only
            // after a print that did not throw.
            try
            {
                billPrint = JsonConvert.DeserializeObject<BillPrint>(jsonString);
                await PrintUtils.PrintBill(billPrint);
            }
            catch (InvalidPrinterException ex)
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message, "Error Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
                return false;
            }
            catch (InvalidOperationException ex)
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message, "Error Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
                return false;
            }
            catch
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show("Print Request Failed", "Error Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
                return false;
            }

            // The receipt already printed. Do not retry the print merely because
            // the drawer command failed; drawer feedback is optional.
            if (billPrint.OpenCashDrawer && !TryOpenCashDrawer(billPrint.PrinterName))
            {
                ParentBox.Invoke(new Action(() =>
                {
                    MessageBox.Show("The receipt printed, but the cash drawer did not open.", "Cash Drawer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }

            return true;
        }

        /// <summary>
        /// An exception here counts as a failed open. The caller reports that as a warning, not as
        /// a print error.
        /// </summary>
        private static bool TryOpenCashDrawer(string printerName)
        {
            try
            {
                return PrintingServices.OpenCashDrawer(printerName);
            }
            catch
            {
                return false;
            }
        }

        public string[] GetInstalledPrinters()
        {
            // InstalledPrinters yields printer names, and Cast turns them into a typed string
            // array.
            return PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
        }
        public void showDevTools()
        {
            ((GARNOTIA)ParentBox).browser.ShowDevTools();
        }

        public void PrintToPdf(string data, string fileName, IJavascriptCallback javascriptCallback)
        {
            try
            {
                // Run blocks this thread and resumes the awaits on it, so the method returns only
                // after the file has been saved or left in place and the callback has run.
                ObbeRo.includes.printing.HtmlToPDF.AsyncContext.Run(async () =>
                {
                    var pdfPath = await new Print(fileName).FromHtml(data);
                    bool saved = false;
                    ((GARNOTIA)ParentBox).Invoke(new Action(() =>
                    {
                        // The dialog runs on the form's thread. Invoke blocks until the dialog
                        // closes, so saved is set before the callback below reads it.
                        using (var saveFileDialog = new SaveFileDialog
                        {
                            FileName = Path.GetFileName(pdfPath),
                            Filter = "PDF document (*.pdf)|*.pdf",
                            DefaultExt = "pdf",
                            OverwritePrompt = true
                        })
                        {
                            if (saveFileDialog.ShowDialog(ParentBox) != DialogResult.OK)
                            {
                                return;
                            }

                            // The temp PDF is moved with overwrite allowed, because the dialog has
                            // already asked before replacing an existing file. If the user
                            // cancels, the file stays where Print wrote it.
                            File.Move(pdfPath, saveFileDialog.FileName, true);
                            saved = true;
                        }
                    }));

                    // Wait blocks this thread until the script callback has been delivered.
                    javascriptCallback.ExecuteAsync(saved
                        ? new { status = true, message = "PDF Saved" }
                        : new { status = false, message = "PDF printing aborted" }).Wait();
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the PDF work come out of Run and end up here. Script gets a
                // failed status and the user gets an error box.
                javascriptCallback.ExecuteAsync(new { status = false, message = "PDF Printing Failed: " + ex.Message }).Wait();
                error("Printing to PDF failed" + ex.Message);
            }
        }

        public void console(string cmd)
        {
            Console.WriteLine(cmd);
        }
    }
}
