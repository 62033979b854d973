/*
 * Renders a bill's A4 receipt to PDF and writes it under a reserved name in the configured
 * full-page folder. It then records the path, template and byte size against the bill and returns
 * the path.
 */
using GARNOTIA.DocumentRendering;
using ObbeRo.Core.Models;

namespace Printing.Classes.Print;

internal static class A4ReceiptPdfWriter
{
    public static string Save(BillPrint bill)
    {
        var receipt = A4ReceiptDocumentSource.Read(bill);
        var pdf = new ReceiptPdfRenderer().Render(receipt);
        var directory = PrintPreferences.ResolveFullPagePdfFolder();
        Directory.CreateDirectory(directory);
        var path = ReceiptFileDestination.Reserve(directory, "GARNOTIA Invoice", receipt.Identity.DocumentNumber);
        File.WriteAllBytes(path, pdf.Content);
        ReceiptFileDestination.Record(bill, receipt.Template.Id, path, pdf.Content.Length);
        return path;
    }
}
