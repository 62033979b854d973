/*
 * Renders one sample receipt through each template and checks the result by decoding it. PNG
 * rasters are read pixel by pixel with SkiaSharp, their barcodes are read with ZXing, and PDFs are
 * searched for their MediaBox. Receipt builds the sample, optionally with fiscal data and a copy
 * number, and tests alter it before rendering. Ink decides which pixels count as printed, and Read
 * reuses it to feed ZXing a black-and-white image. Further tests check which documents the thermal
 * renderer refuses and which template each class resolves to by default.
 */
using System.Text.RegularExpressions;
using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;
using ZXing;
using Xunit;

namespace ObbeRo.Tests.Rendering;

public class ReceiptRenderingTests
{
    /// <summary>
    /// The registry is given the kitchen ticket template so that kitchen-order-v1 can be rendered
    /// and resolved.
    /// </summary>
    private static readonly ReceiptTemplateRegistry Registry = new([new KitchenOrderTicketV1Template()]);

    /// <summary>
    /// Fiscal data is attached only when asked for, and the copy number defaults to 0. The second
    /// line's name spans two lines.
    /// </summary>
    private static ReceiptDocument Receipt(string template, bool fiscal = false, int copy = 0) => new()
    {
        Template = new ReceiptTemplateReference { Id = template, Version = 1 },
        Identity = new ReceiptIdentity
        {
            DocumentNumber = "42", Kind = ReceiptKind.Sale, CopyNumber = copy,
            OccurredAt = new DateTimeOffset(2026, 3, 5, 14, 7, 9, TimeSpan.Zero),
            RenderedAt = new DateTimeOffset(2026, 3, 5, 14, 9, 0, TimeSpan.Zero)
        },
        Issuer = new ReceiptIssuer { Name = "Kigali Grill", Tin = "101234567", Address = "KN 5 Rd, Kigali", Phone = "0788000000" },
        Customer = new ReceiptCustomer { Name = "Aline", Tin = "109876543" },
        Presentation = new ReceiptPresentation
        {
            Heading = "TAX INVOICE", CashierName = "Eric", WaiterName = "Bosco", PaymentMethods = "Cash",
            CurrencyCode = "RWF", Note = "Thank you", Footer = "POWERED BY GARNOTIA POS 4.2"
        },
        Totals = new ReceiptTotals { SubTotal = 10000, TaxTotal = 1525.42m, PaidTotal = 10000, GrandTotal = 10000 },
        Lines =
        [
            new ReceiptLine { Name = "Brochette", UnitPrice = 3000, Quantity = 2, LineTotal = 6000, TaxCode = "B", SideDishes = ["Chips"] },
            new ReceiptLine { Name = "Fanta\n--> [cold]", UnitPrice = 1000, Quantity = 4, LineTotal = 4000, TaxCode = "B" }
        ],
        Taxes = [new ReceiptTaxLine { Code = "B", Rate = 18, TaxableAmount = 8474.58m, TaxAmount = 1525.42m }],
        Fiscal = !fiscal ? null : new ReceiptFiscalInformation
        {
            MrcNumber = "WIS00012345", SdcId = "SDC010000123", ReceiptNumber = "12/340", InvoiceNumber = "77",
            ReceiptTypeCode = "S", TransactionTypeCode = "N", InternalData = "QWERTYUIOPASDFGHJKLZXCVBNM",
            Signature = "ZXCVBNMASDFGHJKL", PublishedAt = new DateTimeOffset(2026, 3, 5, 14, 7, 30, TimeSpan.Zero)
        }
    };

    private static SKBitmap Png(byte[] png) => SKBitmap.Decode(png);

    /// <summary>
    /// A pixel is ink when it is not fully transparent and its weighted luma is below mid-grey 128.
    /// The weights are 299, 587 and 114 per thousand for red, green and blue, so pure red (255,0,0)
    /// gives 76 and counts as ink.
    /// </summary>
    private static bool Ink(SKColor pixel) => pixel.Alpha > 0 && (pixel.Red * 299 + pixel.Green * 587 + pixel.Blue * 114) / 1000 < 128;

    private static string? Read(SKBitmap bitmap, BarcodeFormat format)
    {
        // Every pixel becomes 0 or 255 by the same ink test, so ZXing sees exactly the pixels the
        // other assertions measure, as a Gray8 image of the bitmap's size.
        var luma = bitmap.Pixels.Select(pixel => Ink(pixel) ? (byte)0 : (byte)255).ToArray();
        // Only the expected symbology is tried, with TryHarder on. A failed decode yields null.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [format], TryHarder = true } };
        return reader.Decode(new RGBLuminanceSource(luma, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
    }

    [Theory]
    [InlineData("thermal-v1", false, BarcodeFormat.PDF_417)]
    [InlineData("thermal-fiscal-v1", true, BarcodeFormat.QR_CODE)]
    [InlineData("kitchen-order-v1", false, null)]
    public void ThermalRasterIsAsTallAsItsContentAndCarriesItsCode(string template, bool fiscal, BarcodeFormat? code)
    {
        var document = Receipt(template, fiscal, copy: 2);
        var page = new ThermalReceiptRasterRenderer(Registry).Render(document, monochrome: true);
        using var bitmap = Png(page.PngContent);
        // Converts points to raster pixels at 203 dots per inch over 72 points per inch, about
        // 2.82 pixels per point.
        var scale = 203 / 72f;

        Assert.Equal(640, bitmap.Width);
        // The height is the page height in points, scaled and rounded up, so the raster grows with
        // its content.
        Assert.Equal((int)Math.Ceiling(page.HeightPoints * scale), bitmap.Height);
        // In monochrome mode every pixel must be pure black or white; only the red channel is
        // checked.
        Assert.All(bitmap.Pixels, pixel => Assert.True(pixel.Red is 0 or 255));
        // The measuring pass found the painted bottom: the last ink ends where the content does,
        // and the light footer rule that closes the legacy layouts survives the 1-bit reduction.
        var contentBottom = (page.HeightPoints - 9f) * scale;
        // Scans every row and keeps the last one that holds any ink pixel.
        var lastInk = Enumerable.Range(0, bitmap.Height).Last(y => Enumerable.Range(0, bitmap.Width).Any(x => Ink(bitmap.GetPixel(x, y))));
        // The last ink row must lie within 3 points above the content bottom, which the test
        // places 9 points above the page bottom.
        Assert.InRange(lastInk, contentBottom - 3f * scale, contentBottom);
        if (code is { } format)
        {
            // The fiscal layout's QR code must start with the formatter's payload, and the plain
            // layout's PDF417 code must start with a fixed expected string.
            var expected = fiscal ? ReceiptFiscalFormatter.Format(document).QrPayload : "GARNOTIA-120260305140709-00000042|CPS:2|";
            Assert.StartsWith(expected, Read(bitmap, format));
        }
        else
        {
            // The reprint band of copy 2 runs black across the width.
            Assert.Contains(Enumerable.Range(0, bitmap.Height), y => Enumerable.Range(40, 560).All(x => Ink(bitmap.GetPixel(x, y))));
        }
    }

    [Theory]
    [InlineData("thermal-v1", 226.77f)]
    [InlineData("thermal-fiscal-v1", 204f)]
    [InlineData("kitchen-order-v1", 226.77f)]
    [InlineData("a4-v1", 595.28f)]
    [InlineData("a4-fiscal-v1", 595.28f)]
    public void PdfHasOnePageOfTheTemplatesWidth(string template, float width)
    {
        var pdf = new ReceiptPdfRenderer(Registry).Render(Receipt(template, fiscal: template.Contains("fiscal")));
        // Latin1 maps each byte to one character, so the binary PDF can be searched as text
        // without decoding errors.
        var text = System.Text.Encoding.Latin1.GetString(pdf.Content);
        // Exactly one MediaBox means one page. Group 1 is the width and group 2 the height, both
        // in points.
        var box = Regex.Matches(text, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]").Single().Groups;

        Assert.StartsWith("%PDF", text);
        Assert.Equal(template, pdf.TemplateId);
        Assert.Equal(width, float.Parse(box[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0.5f);
        // The height may vary with the layout but must stay between 200 and 842 points.
        Assert.InRange(float.Parse(box[2].Value, System.Globalization.CultureInfo.InvariantCulture), 200f, 842f);
    }

    [Theory]
    [InlineData("a4-v1", 2, 60)]
    [InlineData("a4-fiscal-v1", 1, 2)]
    public void A4RasterPagesAreA4AndTheFiscalOneCarriesItsQr(string template, int pages, int lines)
    {
        var document = Receipt(template, fiscal: template.Contains("fiscal"));
        // The line count drives pagination: 60 copies of the first line push the standard layout
        // onto two pages, while two lines fit the fiscal layout on one.
        document.Lines = Enumerable.Repeat(document.Lines[0], lines).ToList();
        var result = new A4ReceiptRasterRenderer().Render(document);

        Assert.Equal(pages, result.Count);
        using var first = Png(result[0].PngContent);
        // 1679 × 2374 pixels is A4's 595.28 × 841.89 points at the 203/72 scale, each side rounded
        // up.
        Assert.Equal((1679, 2374), (first.Width, first.Height));
        // The issuer name stands at the top left of the standard page; the fiscal page centres it.
        Assert.Contains(Enumerable.Range(60, 120), y => Enumerable.Range(80, 1500).Any(x => Ink(first.GetPixel(x, y))));
        if (document.Fiscal is not null)
            Assert.Equal(ReceiptFiscalFormatter.Format(document).QrPayload, Read(first, BarcodeFormat.QR_CODE));
    }

    /// <summary>
    /// Each entry names a template, a change that spoils the sample, and the exact message the
    /// renderer must throw.
    /// </summary>
    public static TheoryData<string, Action<ReceiptDocument>, string> Refusals => new()
    {
        { "thermal-v1", document => document.Lines.Clear(), "A receipt must contain at least one line." },
        { "thermal-v1", document => { document.SchemaVersion = 2; document.TourismTax = new() { Registered = true }; document.Fiscal = Receipt("x", true).Fiscal; },
            "Receipt template 'thermal-v1' version 1 cannot print tourism tax." },
        { "a4-v1", _ => { }, "'a4-v1' is not an 80mm layout, so it cannot be printed on a roll." },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ThermalRasterRefusesWithTheValidatorsMessage(string template, Action<ReceiptDocument> spoil, string message)
    {
        var document = Receipt(template);
        spoil(document);

        // The refusal must be a ReceiptRenderingException whose message matches the expected text
        // word for word.
        var error = Assert.Throws<ReceiptRenderingException>(() => new ThermalReceiptRasterRenderer().Render(document));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ThermalFiscalPrintsATourismTaxReceipt()
    {
        var document = Receipt("thermal-fiscal-v1", fiscal: true);
        // Measures the height without tourism tax first. It then switches to schema 2, marks the
        // receipt registered with a tourism total of 300 and tags a line, and expects the fiscal
        // thermal layout to accept it and render taller.
        var withoutTax = new ThermalReceiptRasterRenderer().Render(document).HeightPoints;
        document.SchemaVersion = 2;
        document.TourismTax = new ReceiptTourismTax { Registered = true, TotalTourismTax = 300 };
        document.Lines[0].TourismTaxCategory = "TT";

        Assert.True(new ThermalReceiptRasterRenderer().Render(document).HeightPoints > withoutTax);
    }

    [Theory]
    [InlineData(ReceiptTemplateClass.ThermalReceipt, "thermal-v1")]
    [InlineData(ReceiptTemplateClass.A4Receipt, "a4-v1")]
    [InlineData(ReceiptTemplateClass.KitchenTicket, "kitchen-order-v1")]
    public void ResolveDefaultFindsTheDeclaredTemplate(ReceiptTemplateClass templateClass, string id) =>
        Assert.Equal(id, Registry.ResolveDefault(templateClass).Id);
}
