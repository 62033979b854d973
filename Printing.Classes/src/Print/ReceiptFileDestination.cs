/*
 * Chooses a PDF file name in a folder and appends one-line diagnostics about saved and spooled
 * receipts to a shared log file under the user's application data folder. Reserve only checks
 * which names exist; the caller writes the file.
 */
using System;
using System.IO;
using System.Linq;
using ObbeRo.Core.Models;

namespace Printing.Classes.Print
{
    internal static class ReceiptFileDestination
    {
        /// <summary>
        /// Returns the first free name, e.g. "GARNOTIA Receipt 12 (2).pdf"; after suffix 999 it returns
        /// a name that may already exist.
        /// </summary>
        public static string Reserve(string folder, string stem, string documentNumber)
        {
            string name = Sanitize(stem + " " + documentNumber);
            string path = Path.Combine(folder, name + ".pdf");
            // Tries "name.pdf" first, then "name (2).pdf" and so on up to "name (999).pdf".
            for (int suffix = 2; File.Exists(path) && suffix < 1000; suffix++)
                path = Path.Combine(folder, $"{name} ({suffix}).pdf");
            return path;
        }

        public static void Record(BillPrint bill, string template, string path, int bytes)
        {
            try
            {
                // Fields are joined with " | " after a sortable local timestamp; any failure while
                // writing is swallowed, so logging never stops a receipt from being saved.
                string line = string.Join(" | ", DateTime.Now.ToString("s"), "printer=" + bill.PrinterName,
                    "destination=file", "template=" + template, "saved=" + path, $"bytes={bytes}");
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObbeRo");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "receipt-print-diagnostics.log"), line + Environment.NewLine);
            }
            catch { }
        }

        public static void RecordSpooled(BillPrint bill, string template, string detail)
        {
            try
            {
                // Same line format and log file as Record, with a free-form detail field in place
                // of the path and byte count.
                string line = string.Join(" | ", DateTime.Now.ToString("s"), "printer=" + bill.PrinterName,
                    "destination=spooler", "template=" + template, detail);
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObbeRo");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "receipt-print-diagnostics.log"), line + Environment.NewLine);
            }
            catch { }
        }

        private static string Sanitize(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid file-name characters become '-' and the result is trimmed, e.g. stem
            // "Receipt" with number "A/7" gives "Receipt A-7"; an empty result falls back to the
            // default receipt name.
            string safe = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
            return safe.Length > 0 ? safe : "GARNOTIA Receipt";
        }
    }
}
