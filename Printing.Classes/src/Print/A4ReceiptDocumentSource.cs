/*
 * Turns a bill's serialized receipt JSON into a ReceiptDocument and checks that its template
 * resolves to the full-page class. It then replaces the issuer logo with the local application
 * logo as PNG bytes. Both the direct printer and the PDF writer build their receipt through Read.
 */
using System.Drawing.Imaging;
using Newtonsoft.Json;
using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;

namespace Printing.Classes.Print;

internal static class A4ReceiptDocumentSource
{
    /// <summary>
    /// Shared registry used to resolve the template named in each deserialized receipt.
    /// </summary>
    private static readonly ReceiptTemplateRegistry Templates = new();

    public static ReceiptDocument Read(BillPrint bill)
    {
        if (string.IsNullOrWhiteSpace(bill.ReceiptDocumentJson))
            throw new InvalidOperationException("POS selected the A4 receipt template but did not provide its immutable print document.");
        var receipt = JsonConvert.DeserializeObject<ReceiptDocument>(bill.ReceiptDocumentJson)
            ?? throw new InvalidOperationException("The A4 receipt document is invalid.");
        if (Templates.Resolve(receipt.Template).TemplateClass != ReceiptTemplateClass.FullPage)
            throw new InvalidOperationException("The A4 receipt document does not match the selected print template.");
        ApplyLocalLogo(receipt);
        return receipt;
    }

    /// <summary>
    /// Any logo supplied in the JSON is overwritten by this one.
    /// </summary>
    private static void ApplyLocalLogo(ReceiptDocument receipt)
    {
        using var image = AppLogo.getLogo();
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        receipt.Issuer.Logo = stream.ToArray();
    }
}
