/*
 * Saves a fiscal receipt as a PDF. It reads and validates the bill's receipt document, renders it,
 * creates the configured folder if needed and picks a free file name from the document number. It
 * then writes the bytes, logs the save and returns the path.
 */
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json;
using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;

namespace Printing.Classes.Print
{
    internal static class ThermalFiscalReceiptPdfWriter
    {
        public static string Save(BillPrint bill)
        {
            ReceiptDocument receipt = ThermalFiscalDocumentSource.Read(bill);
            ReceiptPdf pdf = new ReceiptPdfRenderer().Render(receipt);
            string folder = PrintPreferences.ResolveFullPagePdfFolder();
            Directory.CreateDirectory(folder);
            string path = ReceiptFileDestination.Reserve(folder, "GARNOTIA Receipt", receipt.Identity.DocumentNumber);
            File.WriteAllBytes(path, pdf.Content);
            ReceiptFileDestination.Record(bill, receipt.Template.Id, path, pdf.Content.Length);
            return path;
        }
    }
}
