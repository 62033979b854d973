using System.Globalization;
using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;
using ZXing;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// The 80mm drawing surface the thermal templates lay out on, top to bottom with one cursor, in
/// points. Without a canvas it is the measuring pass: every method takes the same branches and
/// advances the cursor by the same heights, and only the drawing is left out.
/// </summary>
internal sealed class ReceiptCanvas(
    SKCanvas? canvas, ReceiptRenderOptions options, bool monochrome = false, bool pixelWidths = false, float scale = 1f)
    : IDisposable
{
    // The legacy layout's 50px logo box and its 18px gap to the text, at 0.75pt a pixel.
    private const float LogoBox = 37.5f;
    private const float LogoGap = 13.5f;
    // Ink height of the compliance mark and of the fiscal header's logo, as on the page.
    private const float MarkHeight = 46f;
    private const float Pdf417Width = 150f;
    private const float Pdf417Height = 36f;

    private readonly Dictionary<(float Size, bool Bold, bool Sans, bool White), SKPaint> _fonts = [];
    private readonly SKPaint _ink = new() { Color = SKColors.Black, IsAntialias = false };
    private float _y = options.VerticalPadding;
    // Set by the header meta: a fiscal receipt's lines carry a tax column.
    private bool _taxColumn;

    private float Left => options.HorizontalPadding;
    private float Right => options.PageWidth - options.HorizontalPadding;
    private float Width => Right - Left;

    // The legacy layout's type, after the old fonts: Verdana 7.3 and 6.8 for text, Arial Bold for
    // emphasis. The fiscal layout sets its own sans.
    private SKPaint LegacyText => Font(7.3f);
    private SKPaint LegacySmall => Font(6.8f);
    private SKPaint SpecText => Font(7.5f, sans: true);

    // Light rules are grey on screen; a 1-bit page would threshold grey away, so there they are black.
    private SKColor Light => monochrome ? SKColors.Black : new SKColor(150, 150, 150);

    /// <summary>The content bottom plus the bottom padding: the height the page needs.</summary>
    public float Bottom => _y + options.VerticalPadding;

    public void Space(float points) => _y += points;

    /// <summary>
    /// The plain rule is the strong one under the issuer; a light one is a grey hairline.
    /// </summary>
    public void Rule(bool paint, bool dashed = false, bool light = false) =>
        DrawRule(light ? 0.75f : 2f, light ? Light : SKColors.Black, paint, dashed ? 4.5f : 0f, 2.25f);

    public void DrawLegacyIssuer(ReceiptIssuer issuer, bool paint)
    {
        // The logo fits a box at the left and the name and details start to its right; without a
        // logo they take the whole width.
        using var logo = ReceiptImageDecoder.TryDecode(issuer.Logo);
        var top = _y;
        var logoBottom = top;
        var x = Left;
        if (logo is { Width: > 0, Height: > 0 })
        {
            var ratio = Math.Min(LogoBox / logo.Width, LogoBox / logo.Height);
            var box = SKRect.Create(Left, top, logo.Width * ratio, logo.Height * ratio);
            if (paint) canvas?.DrawBitmap(logo, box);
            logoBottom = box.Bottom;
            x = Left + LogoBox + LogoGap;
        }

        var y = Text(issuer.Name, Font(8.5f, bold: true), x, top, Right - x, paint);
        y = Text(ReceiptPresentationLabels.IssuerDetailLines(issuer.Address, issuer.Tin, issuer.Phone),
            LegacyText, x, y + 1f, Right - x, paint);
        _y = Math.Max(y, logoBottom) + 7.5f;
    }

    public void LegacyHeading(string text, bool paint) => Flow(text.Trim(), Font(14f, bold: true), paint);

    public void LegacySubHeading(string text, bool paint) => Flow(text.Trim(), Font(9f, bold: true), paint);

    /// <summary>
    /// The bill number and the customer at the left; the bill and print dates at the right.
    /// </summary>
    public void LegacyHeaderMeta(ReceiptDocument receipt, bool paint)
    {
        _taxColumn = receipt.Fiscal is not null;
        var customer = receipt.Customer;
        Columns(
            ReceiptPresentationLabels.HeaderLeftColumn(receipt.Identity.DocumentNumber, customer.Name,
                customer.Phone, customer.Tin, receipt.Presentation.PurchaseCode),
            $"B.D: {Stamp(receipt.Identity.OccurredAt)}\n----------------\nP.D: {Stamp(receipt.Identity.RenderedAt)}",
            LegacyText, paint);
        Space(4f);
    }

    /// <summary>The header row between double rules.</summary>
    public void LegacyTableHeader(bool paint)
    {
        Space(2.25f);
        DoubleRule(paint);
        Space(3.75f);
        LegacyRow(["ITEM", "U.P", "QTY", "L.TOTAL", "Tx"], Font(7f, bold: true), paint);
        DoubleRule(paint);
    }

    public void LegacyItem(ReceiptLine line, bool paint)
    {
        Space(2.25f);
        LegacyRow([line.Name, Amount(line.UnitPrice), line.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
            Amount(line.LineTotal), line.TaxCode ?? string.Empty], LegacyText, paint);
        DrawRule(0.75f, SKColors.Black, paint, 4.5f, 2.25f);
    }

    /// <summary>
    /// The item count; the warning between thin rules; the cashier beside the subtotal, discount
    /// and tax breakdown; what was paid beside the framed total; then the warning's footnote.
    /// </summary>
    public void LegacySummary(ReceiptDocument receipt, bool paint)
    {
        Space(3.75f);
        Flow($"Number of Items : {receipt.Lines.Count}", LegacyText, paint, SKTextAlign.Right);
        Space(6f);
        var warning = receipt.Presentation.Warning;
        if (!string.IsNullOrWhiteSpace(warning))
        {
            DrawRule(0.75f, SKColors.Black, paint);
            Space(6f);
            Flow(warning.Trim(), Font(9f, bold: true), paint);
            Space(6f);
            DrawRule(0.75f, SKColors.Black, paint);
            Space(11f);
        }

        var totals = receipt.Totals;
        var presentation = receipt.Presentation;
        var info = new List<string>();
        if (receipt.Fiscal is not null) info.Add($"Receipt #: {receipt.Fiscal.InvoiceNumber}");
        info.Add($"Cashier : {Value(presentation.CashierName)}");
        info.Add($"Served By : {Value(presentation.WaiterName)}");
        // The subtotal prints only on a taxed bill; the discount line always.
        var breakdown = new List<string>();
        if (totals.TaxTotal > 0) breakdown.Add($"Total: {totals.SubTotal.ToString("#,##0.00", CultureInfo.InvariantCulture)}");
        breakdown.Add(ReceiptPresentationLabels.DiscountBreakdownLine(totals.DiscountTotal, totals.DiscountRate));
        if (receipt.Taxes.Count > 0)
        {
            breakdown.AddRange(A4ReceiptV1Display.TaxBreakdown(receipt.Taxes).Select(tax => $"{tax.Label}: {Amount(tax.Amount)}"));
            breakdown.Add($"Total Taxes: {Amount(totals.TaxTotal)}");
        }

        Columns(string.Join("\n", info), string.Join("\n", breakdown), LegacyText, paint);
        Space(3.75f);

        // Nothing paid prints no payment mode.
        var paid = $"Paid: {Amount(totals.PaidTotal)}\nCurrency: {presentation.CurrencyCode}";
        if (totals.PaidTotal != 0 && !string.IsNullOrWhiteSpace(presentation.PaymentMethods))
            paid += "\nP. Mode: " + presentation.PaymentMethods;
        var total = totals.IsComplementary ? "COMP." : Amount(totals.GrandTotal);
        // More than nine digits drop the framed total from 10pt to 9pt.
        var totalFont = Font(total.Count(char.IsDigit) > 9 ? 9f : 10f, bold: true);
        var frameWidth = Math.Min(totalFont.MeasureText(total) + 10f, Width / 2);
        var frame = SKRect.Create(Right - frameWidth - 1f, _y + 1f, frameWidth, A4ReceiptPage.LineHeight(totalFont) + 8f);
        if (paint && canvas is not null)
        {
            using var stroke = A4ReceiptPage.Stroke(SKColors.Black, 2f);
            canvas.DrawRect(frame, stroke);
        }

        Text(total, totalFont, frame.Left + 5f, frame.Top + 4f, frameWidth - 10f, paint, SKTextAlign.Right);
        _y = Math.Max(Text(paid, LegacyText, Left, _y, Width / 2, paint), frame.Bottom + 1f);

        var footnote = ReceiptPresentationLabels.CompactWarning(warning);
        if (footnote is not null)
        {
            Space(4f);
            Flow(footnote, LegacyText, paint);
        }

        Space(6f);
    }

    /// <summary>
    /// The SDC block: its data in pairs, the compliance mark beside the verification QR, then the
    /// internal data and the signature.
    /// </summary>
    public void LegacyFiscal(ReceiptDocument receipt, bool paint)
    {
        var fiscal = ReceiptFiscalFormatter.Format(receipt);
        DrawRule(0.75f, SKColors.Black, paint, 4.5f, 2.25f);
        Space(6f);
        Flow("SDC INFORMATION", LegacyText, paint);
        Space(7.5f);
        var pairs = new List<(string Key, string Value)>
        {
            ($"DATE: {fiscal.Date}", $"TIME: {fiscal.Time}"), ("SDC ID:", fiscal.SdcId), ("RECEIPT NUMBER:", fiscal.ReceiptNumber)
        };
        // Only a refund names the receipt it refunds.
        if (fiscal.OriginalReceiptNumber.Length > 0) pairs.Add(("REF. NORMAL RECEIPT#:", fiscal.OriginalReceiptNumber));
        pairs.Add(("MRC:", fiscal.MrcNumber));
        foreach (var (key, value) in pairs)
        {
            Columns(key, value, LegacyText, paint);
            Space(1.5f);
        }

        Space(2.25f);
        // The mark and the QR are centred as one block; either may be absent.
        using var mark = A4ReceiptPage.LoadRraMark();
        var markWidth = mark is null ? 0f : ReceiptMarkInk.WidthFor(mark, MarkHeight);
        var qrSize = fiscal.ShowVerificationQr ? A4ReceiptPage.FiscalVerificationQrSize : 0f;
        var gap = markWidth > 0 && qrSize > 0 ? 9f : 0f;
        var x = Left + (Width - markWidth - gap - qrSize) / 2;
        if (markWidth > 0) DrawMark(mark!, x, _y + Math.Max(0f, (qrSize - MarkHeight) / 2), paint);
        if (qrSize > 0) DrawQr(fiscal.QrPayload, x + markWidth + gap, paint);
        _y += Math.Max(qrSize, markWidth > 0 ? MarkHeight : 0f) + 7.5f;

        if (fiscal.InternalData.Length > 0)
        {
            Flow("INTERNAL DATA", LegacyText, paint);
            Flow(fiscal.InternalData, LegacyText, paint);
            Space(6f);
        }

        if (fiscal.Signature.Length > 0)
        {
            Flow("RECEIPT SIGNATURE", LegacyText, paint);
            Flow(fiscal.Signature, LegacyText, paint);
        }

        Space(18.75f);
    }

    /// <summary>
    /// The tracking code of a receipt without a fiscal block: the bill code ("1", the occurrence
    /// time, a dash and the number padded to eight), then the copy, the user, the print time and
    /// the bill id, pipe-separated.
    /// </summary>
    public void DrawLegacyPdf417(ReceiptDocument receipt, bool paint)
    {
        var identity = receipt.Identity;
        var value = FormattableString.Invariant(
            $"GARNOTIA-1{identity.OccurredAt:yyyyMMddHHmmss}-{identity.DocumentNumber.PadLeft(8, '0')}|CPS:{identity.CopyNumber}|USER:{receipt.Presentation.PrintedBy}|LOCALDATETIME:{identity.RenderedAt:yyyy-MM-dd HH:mm:ss}|BILLID:{identity.DocumentNumber}");
        if (paint && canvas is not null)
            A4ReceiptPage.DrawBarcode(canvas, value, BarcodeFormat.PDF_417, Left + (Width - Pdf417Width) / 2, _y,
                Pdf417Width, Pdf417Height, _ink);
        _y += Pdf417Height;
    }

    public void LegacyFooterText(string text, bool paint) => Flow(text.Trim(), LegacySmall, paint);

    public void LegacyLines(string text, bool paint) => Flow(text, LegacyText, paint, SKTextAlign.Left);

    /// <summary>A reprint prints white on a black band, so the pass cannot miss it.</summary>
    public void KitchenBand(string title, string detail, bool paint)
    {
        var titleFont = Font(9f, bold: true, white: true);
        var detailFont = Font(7.3f, white: true);
        var top = _y;
        var bottom = Text(detail, detailFont, Left, Text(title, titleFont, Left, top + 3f, Width, false, SKTextAlign.Center),
            Width, false, SKTextAlign.Center) + 3f;
        if (paint && canvas is not null)
        {
            canvas.DrawRect(new SKRect(Left, top, Right, bottom), _ink);
            Text(detail, detailFont, Left, Text(title, titleFont, Left, top + 3f, Width, true, SKTextAlign.Center),
                Width, true, SKTextAlign.Center);
        }

        _y = bottom;
    }

    public float KitchenQuantityWidth(string quantity) => Font(10f, bold: true).MeasureText(quantity);

    /// <summary>
    /// The quantity and the name in large type for the pass, the side dishes and the notes under
    /// the name, the line total and the unit price small at the right.
    /// </summary>
    public void KitchenItem(string quantity, float quantityWidth, string name, string total, string unitPrice,
        IReadOnlyList<string>? sideDishes, string? kitchenNote, string? note, bool paint)
    {
        var large = Font(10f, bold: true);
        var top = _y + 3f;
        var priceWidth = Math.Max(LegacyText.MeasureText(total), LegacySmall.MeasureText("@ " + unitPrice)) + 1f;
        var x = Left + quantityWidth + 4f;
        var width = Math.Max(20f, Right - priceWidth - 6f - x);
        Text(quantity, large, Left, top, quantityWidth + 1f, paint, SKTextAlign.Right);
        var y = Text(name, large, x, top, width, paint);
        foreach (var dish in sideDishes ?? [])
            y = Text("+ " + dish, LegacyText, x, y, width, paint);
        if (!string.IsNullOrWhiteSpace(kitchenNote)) y = Text("» " + kitchenNote.Trim(), Font(7.3f, bold: true), x, y, width, paint);
        if (!string.IsNullOrWhiteSpace(note)) y = Text(note.Trim(), LegacyText, x, y, width, paint);
        var prices = Text(total, LegacyText, Right - priceWidth, top + 1.5f, priceWidth, paint, SKTextAlign.Right);
        prices = Text("@ " + unitPrice, LegacySmall, Right - priceWidth, prices, priceWidth, paint, SKTextAlign.Right);
        _y = Math.Max(y, prices) + 3f;
    }

    /// <summary>
    /// Centred: the compliance mark, the issuer's logo, then the issuer column the fiscal page
    /// prints.
    /// </summary>
    public void SpecFiscalHeader(ReceiptIssuer issuer, bool showComplianceMark, bool paint)
    {
        using var mark = showComplianceMark ? A4ReceiptPage.LoadRraMark() : null;
        var markWidth = mark is null ? 0f : ReceiptMarkInk.WidthFor(mark, MarkHeight);
        if (markWidth > 0)
        {
            DrawMark(mark!, Left + (Width - markWidth) / 2, _y, paint);
            Space(MarkHeight + 3f);
        }

        using var logo = ReceiptImageDecoder.TryDecode(issuer.Logo);
        if (logo is { Width: > 0, Height: > 0 })
        {
            // A wide logo is capped at 76.5pt, as on the page.
            var width = Math.Min(76.5f, A4ReceiptPage.LogoWidth(logo, MarkHeight));
            var height = A4ReceiptPage.LogoHeight(logo, width);
            if (paint) canvas?.DrawBitmap(logo, SKRect.Create(Left + (Width - width) / 2, _y, width, height));
            Space(height + 3f);
        }

        foreach (var line in ReceiptPresentationLabels.FiscalPageIssuerColumn(issuer))
            Flow(line.Text, line.Emphasised ? Font(10f, bold: true, sans: true) : SpecText, paint);
    }

    /// <summary>The designation or the warning, in the large type that identifies the document.</summary>
    public void SpecIdentifyingText(string text, bool paint) => Flow(text, Font(12f, bold: true, sans: true), paint);

    public void Center(string? text, ReceiptFont font, bool paint) =>
        Flow(text, font == ReceiptFont.Heading ? Font(9f, bold: true, sans: true) : SpecText, paint);

    public void SpecRule(bool paint)
    {
        Space(3f);
        DrawRule(0.7f, SKColors.Black, paint, 2f, 1.5f);
        Space(3f);
    }

    /// <summary>
    /// The label at the left, given at most 60% of the width; the value right-aligned in the rest.
    /// Either wraps within its part.
    /// </summary>
    public void SpecPair(string label, string? value, bool paint, bool bold = false)
    {
        var font = bold ? Font(9f, bold: true, sans: true) : SpecText;
        var labelWidth = Math.Min(font.MeasureText(label), Width * 0.6f);
        _y = Math.Max(Text(label, font, Left, _y, labelWidth, paint),
            Text(value, font, Left + labelWidth + 4f, _y, Width - labelWidth - 4f, paint, SKTextAlign.Right));
    }

    /// <summary>
    /// The widest unit price, quantity and total of the rows, and the widest slot label; no slot
    /// labels give no slot column.
    /// </summary>
    public ReceiptItemColumns MeasureItemColumns(
        IEnumerable<(string UnitPrice, string Quantity, string Total)> rows, IEnumerable<string?>? slotLabels)
    {
        var cells = rows.ToList();
        float Widest(IEnumerable<string?> texts) =>
            texts.Select(text => SpecText.MeasureText(text ?? string.Empty)).DefaultIfEmpty(0f).Max();
        return new ReceiptItemColumns(Widest(cells.Select(cell => cell.UnitPrice)), Widest(cells.Select(cell => cell.Quantity)),
            Widest(cells.Select(cell => cell.Total)), slotLabels is null ? 0f : Widest(slotLabels));
    }

    /// <summary>
    /// The name on its own lines; under it "unit price x quantity" at the left and the total at the
    /// right, the designation in its slot column after it; then the discount and the net total.
    /// </summary>
    public void SpecItem(string name, string unitPrice, string quantity, string total, string? slot,
        string? discountLabel, string? discountTotal, ReceiptItemColumns columns, bool paint)
    {
        const float gap = 4f;
        Flow(name, SpecText, paint, SKTextAlign.Left);
        var totalRight = columns.Slot > 0 ? Right - columns.Slot - gap : Right;
        var x = Left + columns.UnitPrice + gap;
        Text(unitPrice, SpecText, Left, _y, columns.UnitPrice + 1f, paint, SKTextAlign.Right);
        Text("x", SpecText, x, _y, Width, paint);
        Text(quantity, SpecText, x + SpecText.MeasureText("x") + gap, _y, columns.Quantity + 1f, paint, SKTextAlign.Right);
        Text(total, SpecText, totalRight - columns.Total - 1f, _y, columns.Total + 1f, paint, SKTextAlign.Right);
        if (slot is not null) Text(slot, SpecText, Right - columns.Slot, _y, columns.Slot + 1f, paint);
        Space(A4ReceiptPage.LineHeight(SpecText));
        if (discountLabel is null) return;
        Text(discountLabel, SpecText, Left + gap, _y, Width / 2, paint);
        Text(discountTotal, SpecText, Left, _y, totalRight - Left, paint, SKTextAlign.Right);
        Space(A4ReceiptPage.LineHeight(SpecText));
    }

    /// <summary>The label on one line, its value wrapping on the lines below.</summary>
    public void SpecStacked(string label, string value, bool paint)
    {
        Flow(label, SpecText, paint, SKTextAlign.Left);
        Flow(value, SpecText, paint, SKTextAlign.Left);
    }

    public void DrawFiscalQr(ReceiptFiscalDisplay fiscal, bool paint)
    {
        DrawQr(fiscal.QrPayload, Left + (Width - A4ReceiptPage.FiscalVerificationQrSize) / 2, paint);
        Space(A4ReceiptPage.FiscalVerificationQrSize);
    }

    public void Dispose()
    {
        foreach (var font in _fonts.Values) font.Dispose();
        _ink.Dispose();
    }

    private SKPaint Font(float size, bool bold = false, bool sans = false, bool white = false)
    {
        if (!_fonts.TryGetValue((size, bold, sans, white), out var font))
        {
            var weight = bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
            _fonts[(size, bold, sans, white)] = font = new SKPaint
            {
                Color = white ? SKColors.White : SKColors.Black,
                TextSize = size,
                IsAntialias = true,
                Typeface = sans ? ReceiptTypefaces.Sans(weight) : ReceiptTypefaces.LegacyThermal(weight)
            };
        }

        return font;
    }

    /// <summary>Draws only when painting; returns the top of the next line either way.</summary>
    private float Text(string? text, SKPaint font, float x, float top, float width, bool paint,
        SKTextAlign alignment = SKTextAlign.Left) =>
        A4ReceiptPage.DrawTextTop(paint ? canvas : null, text ?? string.Empty, font, x, top, width, alignment);

    /// <summary>Text across the whole width at the cursor, centred unless told otherwise.</summary>
    private void Flow(string? text, SKPaint font, bool paint, SKTextAlign alignment = SKTextAlign.Center) =>
        _y = Text(text, font, Left, _y, Width, paint, alignment);

    /// <summary>Two halves: the left text left-aligned, the right one right-aligned.</summary>
    private void Columns(string left, string right, SKPaint font, bool paint) =>
        _y = Math.Max(Text(left, font, Left, _y, Width / 2, paint),
            Text(right, font, Left + Width / 2, _y, Width / 2, paint, SKTextAlign.Right));

    /// <summary>
    /// A full-width rule whose top is the cursor. On a raster the width is whole device pixels and
    /// the top sits on a pixel edge, so a hairline neither blurs nor thins out of a 1-bit page.
    /// </summary>
    private void DrawRule(float weight, SKColor color, bool paint, float on = 0f, float off = 0f)
    {
        var width = pixelWidths ? Math.Max(1f, MathF.Round(weight * scale)) / scale : weight;
        var top = pixelWidths ? MathF.Round(_y * scale) / scale : _y;
        if (paint && canvas is not null)
        {
            using var stroke = A4ReceiptPage.Stroke(color, width);
            var y = top + width / 2;
            if (on > 0f) A4ReceiptPage.DrawDashedLine(canvas, Left, y, Right, y, stroke, on, off);
            else canvas.DrawLine(Left, y, Right, y, stroke);
        }

        _y = top + width;
    }

    private void DoubleRule(bool paint)
    {
        DrawRule(1.1f, SKColors.Black, paint);
        Space(2.25f);
        DrawRule(1.1f, SKColors.Black, paint);
    }

    /// <summary>
    /// One table row: the item wraps in its column, the amounts are right-aligned 2pt clear of the
    /// next; a fiscal receipt adds the tax column.
    /// </summary>
    private void LegacyRow(string[] cells, SKPaint font, bool paint)
    {
        float[] shares = _taxColumn ? [.32f, .24f, .12f, .24f, .08f] : [.40f, .24f, .12f, .24f];
        var x = Left;
        var bottom = _y;
        for (var index = 0; index < shares.Length; index++)
        {
            var width = Width * shares[index];
            bottom = Math.Max(bottom, Text(cells[index], font, x, _y, width - 2f, paint,
                index == 0 ? SKTextAlign.Left : SKTextAlign.Right));
            x += width;
        }

        _y = bottom + 2.25f;
    }

    private void DrawMark(SKBitmap mark, float left, float top, bool paint)
    {
        if (paint) canvas?.DrawBitmap(mark, ReceiptMarkInk.BoxFor(mark, left, top, MarkHeight, rightAligned: false));
    }

    private void DrawQr(string payload, float left, bool paint)
    {
        if (!paint || canvas is null) return;
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.L);
        A4ReceiptPage.DrawQr(canvas, data, left, _y, A4ReceiptPage.FiscalVerificationQrSize, _ink);
    }

    private static string Amount(decimal value) => value.ToString("#,##0.##", CultureInfo.InvariantCulture);

    private static string Stamp(DateTimeOffset value) => value.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
}

/// <summary>The widths of the fiscal item row's columns; a slot of 0 means no slot column.</summary>
internal readonly record struct ReceiptItemColumns(float UnitPrice, float Quantity, float Total, float Slot);
