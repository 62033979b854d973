/*
 * Renders a receipt document onto A4 portrait pages with SkiaSharp: the injected surface supplies
 * a canvas per page and takes it back when the page ends. Render runs a fixed sequence: the
 * first-page header, the parties or customer block, the presentation headings, the item table and
 * then the footer with the SDC data and the summary. Between steps the vertical cursor _y carries
 * the position, and helpers return the bottom edge of what they drew. The layout object switches
 * between a standard look and a fiscal look (UsesFiscalChrome) and supplies the column weights,
 * the minimum row count and the money decimals. Page breaks open a continuation page when the
 * table header, a row, the fiscal warning or the footer would pass ContentBottom. Passing a null
 * canvas to the static DrawTextTop measures text without drawing it.
 */
using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ZXing;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Keeps per-render state in fields (_canvas, _y, the table segment bounds), so an instance draws
/// one document at a time. A null layout falls back to A4Layout.Standard.
/// </summary>
internal sealed class A4ReceiptPage(IA4ReceiptPageSurface surface, A4Layout? layout = null) : IDisposable
{
    private const float PageWidth = 595.28f; // A4 portrait, 72 dpi.
    private const float PageHeight = 841.89f;
    private const float Margin = 28f;
    private const float RightMargin = 29.5f;
    /// <summary>
    /// Derived edges: the content runs from x 28 to 565.78 (595.28 − 29.5), which gives
    /// ContentWidth 537.78. Content may go down to y 813.89 (841.89 − 28), and the page-break
    /// checks compare against that value.
    /// </summary>
    private const float ContentRight = PageWidth - RightMargin;
    private const float ContentWidth = ContentRight - Margin;
    private const float ContentBottom = PageHeight - Margin;
    /// <summary>
    /// The fixed height the table header row adds to _y before its heavy rule.
    /// </summary>
    private const float TableHeaderHeight = 15f;
    private const float FiscalQrSize = 52f;
    private const float FiscalRraLogoWidth = 48f;
    /// <summary>
    /// Upper bound for the fiscal verification QR. FiscalQrSizeFor shrinks it in narrow columns,
    /// and MeasureFiscalLeftFooter reserves at least this much height when a QR is shown.
    /// </summary>
    internal const float FiscalVerificationQrSize = 60f;
    private const float FiscalQrRightMargin = 14f;
    private const float FiscalCodeGap = 5f;

    /// <summary>
    /// Height of a blank padding row and the floor for any item row. StartTableSegment also needs
    /// room for the header plus one row of this height before it draws a header on the current
    /// page.
    /// </summary>
    private const float MinimumTableRowHeight = 13.375f;
    private const int MinimumTableRows = 8;
    /// <summary>
    /// DrawItems pads the line list with empty rows until it reaches this count taken from the
    /// layout, so short receipts still show a table of that many rows.
    /// </summary>
    private int MinimumRowsForStyle => _layout.MinimumTableRows;

    // Font scale of the A4 receipt.
    private readonly SKPaint _company = Paint(12f, SKFontStyleWeight.Bold);
    private readonly SKPaint _documentReference = Paint(11f, SKFontStyleWeight.Bold);
    private readonly SKPaint _documentType = Paint(13f, SKFontStyleWeight.Bold, new SKColor(140, 140, 137));
    private readonly SKPaint _sectionHeading = Paint(7.5f, SKFontStyleWeight.Bold);
    private readonly SKPaint _customerName = Paint(10f, SKFontStyleWeight.Bold);
    private readonly SKPaint _body = Paint(8f);
    /// <summary>
    /// Besides the designation type size, the 18pt value is the top y of the first-page header
    /// blocks and part of the standard summary's tax-block spacing.
    /// </summary>
    internal const float DesignationTextSize = 18f;
    /// <summary>
    /// Besides the warning type size, the 16pt value is the summaries' horizontal padding (8pt each
    /// side) and the base of their measured height.
    /// </summary>
    internal const float NotOfficialWarningTextSize = 16f;
    /// <summary>
    /// Also used as spacing: after the tax rows the summaries advance by AmountTextSize + 3 = 11pt
    /// before drawing the rule.
    /// </summary>
    internal const float AmountTextSize = 8f;
    private readonly SKPaint _designation = Paint(DesignationTextSize, SKFontStyleWeight.Bold);
    private readonly SKPaint _notOfficialWarning = Paint(NotOfficialWarningTextSize, SKFontStyleWeight.Bold);
    private readonly SKPaint _bodyBold = Paint(8f, SKFontStyleWeight.Bold);
    private readonly SKPaint _small = Paint(6.4f);
    private readonly SKPaint _fiscalHeading = Paint(8.25f, SKFontStyleWeight.Bold);
    private readonly SKPaint _fiscal = Paint(7.5f);
    private readonly SKPaint _tableHeader = Paint(7.5f, SKFontStyleWeight.Bold);
    private readonly SKPaint _tableBody = Paint(8f);
    /// <summary>
    /// Italic skews the fresh paint it is given, so this paint leaves _tableBody upright.
    /// </summary>
    private readonly SKPaint _tableBodyItalic = Italic(Paint(8f));
    private readonly SKPaint _tableBorder = Stroke(SKColors.Black, 0.7f);
    private readonly SKPaint _tableHeaderRule = Stroke(SKColors.Black, 1.4f);
    private readonly SKPaint _rowRule = Stroke(new SKColor(190, 198, 205), 0.55f);
    private readonly SKPaint _sdcGroupRule = Stroke(SKColors.Black, 0.35f);
    private readonly SKPaint _summaryBorder = Stroke(new SKColor(117, 128, 137), 1.2f);
    /// <summary>
    /// Antialiasing and filtering are off so QR and barcode modules render as hard-edged filled
    /// rectangles. Both code kinds share this paint.
    /// </summary>
    private readonly SKPaint _qr = new() { Color = SKColors.Black, IsAntialias = false, FilterQuality = SKFilterQuality.None };

    /// <summary>
    /// Non-null only while a page is open, between Begin and EndCurrentPage. The drawing helpers
    /// dereference it with !, so they must only run inside an open page.
    /// </summary>
    private SKCanvas? _canvas;
    /// <summary>
    /// Vertical cursor in points from the top of the current page. Each drawing step treats it as
    /// its top and leaves it at its bottom.
    /// </summary>
    private float _y;
    /// <summary>
    /// Bottom of the first page's header. The standard layout's customer block passes it to
    /// ResolveFirstPageItemsTop so the right-hand metadata column is taken into account.
    /// </summary>
    private float _firstPageHeaderBottom;
    /// <summary>
    /// Top and bottom of the table part drawn on the current page. FinishTableSegment boxes this
    /// range and resets both values to zero.
    /// </summary>
    private float _tableSegmentTop;
    private float _tableSegmentBottom;
    private readonly A4Layout _layout = layout ?? A4Layout.Standard;

    /// <summary>
    /// The order matters: Begin opens the first page, and each later step draws from the _y left by
    /// the previous one. The last page stays open after Render returns and is closed by Dispose.
    /// </summary>
    public void Render(ReceiptDocument document)
    {
        // With firstPage true, Begin draws the full header and leaves _y below it.
        Begin(document, firstPage: true);
        // The fiscal layout prints the parties block; the standard one the
        // customer block.
        if (_layout.UsesFiscalChrome)
            DrawFiscalParties(document);
        else
            DrawCustomer(document.Customer);

        DrawPresentation(document);
        DrawItems(document);
        DrawFooterArea(document);
    }

    /// <summary>
    /// Ends any open page before asking the surface for a new one, so the surface never holds two
    /// open pages. Continuation pages restart _y at the top margin.
    /// </summary>
    private void Begin(ReceiptDocument document, bool firstPage)
    {
        EndCurrentPage();
        _canvas = surface.BeginPage(PageWidth, PageHeight);
        // Clears the page to white so the background under the drawing is opaque.
        _canvas.Clear(SKColors.White);

        if (firstPage)
        {
            DrawFirstPageHeader(document);
            return;
        }

        _y = Margin;
        // Continuation pages carry a short header identifying the document.
        if (!_layout.UsesFiscalChrome)
        {
            DrawTextTop(
                $"INVOICE/BILL # {document.Identity.DocumentNumber}",
                _documentReference,
                Margin,
                _y,
                ContentWidth
            );
            // The x of 437.78 and the width of 128 match metaX in DrawHeaderMeta, so on
            // continuation pages the document type sits in the same right column as on page one.
            DrawTextTop(
                DocumentType(document),
                _documentType,
                437.78f,
                _y,
                128f
            );
        }
        else
        {
            DrawTextTop($"INVOICE NO: {HeaderReceiptNumber(document)}", _body, Margin, _y, ContentWidth);
        }

        // The advance is a fixed 20pt rather than the drawn text's height. After it comes a solid
        // rule and then 12pt before the content.
        _y += 20f;
        DrawSolidLine(Margin, _y, ContentRight, _tableBorder);
        _y += 12f;
    }

    /// <summary>
    /// Standard header: an optional logo at the top left, the issuer column beside it, the metadata
    /// and barcode column on the right, then a short dashed rule and the document number.
    /// </summary>
    private void DrawFirstPageHeader(ReceiptDocument document)
    {
        if (_layout.UsesFiscalChrome)
        {
            DrawFiscalFirstPageHeader(document);
            return;
        }

        // A null result means no logo. The decoded bitmap is disposed when the method returns,
        // after it has been drawn.
        using var decodedLogo = ReceiptImageDecoder.TryDecode(document.Issuer.Logo);
        var hasLogo = decodedLogo is not null;
        // With a logo the issuer column moves 56pt right (the 50pt logo box plus 6pt) and narrows
        // from 261pt to 205pt. Its right edge therefore stays at x 289 in both cases.
        var issuerLeft = hasLogo
            ? Margin + 56f
            : Margin;
        var issuerWidth = hasLogo
            ? 205f
            : 261f;
        // The logo fits inside a 50×50pt square whose top-left corner is at (28, 18).
        if (decodedLogo is not null)
            DrawIssuerLogo(decodedLogo, Margin, 18f, 50f);

        // Issuer text starts at y 18, the same top as the logo and the right metadata column.
        var issuerBottom = DesignationTextSize;
        issuerBottom = DrawTextTop(
            document.Issuer.Name,
            _company,
            issuerLeft,
            issuerBottom,
            issuerWidth
        );
        // The TIN line gets 1pt of extra space above it. A blank TIN is skipped and takes no
        // height.
        if (!string.IsNullOrWhiteSpace(document.Issuer.Tin))
            issuerBottom = DrawTextTop(
                $"TIN: {document.Issuer.Tin.Trim()}",
                _bodyBold,
                issuerLeft,
                issuerBottom + 1f,
                issuerWidth
            );
        if (!string.IsNullOrWhiteSpace(document.Issuer.Address))
            issuerBottom = DrawTextTop(
                document.Issuer.Address.Trim(),
                _body,
                issuerLeft,
                issuerBottom,
                issuerWidth
            );

        // Joins the trimmed phone and email with a middle dot, leaving out blank ones. When both
        // are blank the result is empty and the line is skipped.
        var contactLine = string.Join(
            " · ",
            new[] { document.Issuer.Phone, document.Issuer.Email }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
        );
        if (!string.IsNullOrWhiteSpace(contactLine))
            issuerBottom = DrawTextTop(
                contactLine,
                _body,
                issuerLeft,
                issuerBottom,
                issuerWidth
            );

        // The right column is drawn independently of the issuer column. Its bottom is stored for
        // DrawCustomer.
        _firstPageHeaderBottom = DrawHeaderMeta(document);

        // Hanging ink rule under the A4 header; never above the logo's bottom.
        var ruleY = System.Math.Max(issuerBottom + 9f, hasLogo ? 77f : 0f);
        // The dashed rule spans only from the margin to x 187, not the full content width. For
        // example, an issuer column ending at y 60 with a logo puts the rule at max(69, 77) = 77;
        // without a logo it sits at 69.
        DrawDashedLine(Margin, ruleY, 187f, _tableBorder, on: 2f, off: 1.5f);
        _y = ruleY + 6.5f;

        // The document number goes 6.5pt under the rule. _y now reflects only the left side;
        // DrawCustomer reconciles it with the right column.
        _y = DrawTextTop(
            $"INVOICE/BILL # {document.Identity.DocumentNumber}",
            _documentReference,
            Margin,
            _y,
            ContentWidth
        );
    }

    /// <summary>
    /// Fiscal header: the authority mark on the left, a stamp on the right and a centred issuer
    /// column between them. All three bitmaps are disposed at the end of the method.
    /// </summary>
    private void DrawFiscalFirstPageHeader(ReceiptDocument document)
    {
        using var crest = LoadRraMark();
        using var fiscalStamp = LoadEmbeddedImage("rra-receipt-stamp.png");
        using var decodedLogo = ReceiptImageDecoder.TryDecode(document.Issuer.Logo);
        // Place the marks by their black ink rather than by their file
        // dimensions, which include a transparent frame.
        var crestInk = crest is null ? SKRect.Empty : InkBox(crest, Margin, DesignationTextSize, 46f, rightAligned: false);
        // Ink boxes scale each mark so its visible ink is 46pt tall. A missing image gives an
        // empty box and a zero ink width, and nothing is drawn for it.
        var stampInk = fiscalStamp is null ? SKRect.Empty : InkBox(fiscalStamp, ContentRight, DesignationTextSize, 46f, rightAligned: true);
        var crestInkWidth = crest is null ? 0f : InkWidth(crest, 46f);
        var stampInkWidth = fiscalStamp is null ? 0f : InkWidth(fiscalStamp, 46f);
        if (crest is not null)
            _canvas!.DrawBitmap(crest, crestInk);
        if (fiscalStamp is not null)
            _canvas!.DrawBitmap(fiscalStamp, stampInk);

        // The issuer column starts 10pt right of the crest's ink and ends 10pt left of the stamp's
        // ink. For example, ink widths of 40 and 50 give left 78 and width 565.78 − 50 − 10 − 78 =
        // 427.78. Its width never drops below 120pt.
        var left = Margin + crestInkWidth + 10f;
        var width = System.Math.Max(120f, ContentRight - stampInkWidth - 10f - left);
        var y = DesignationTextSize;
        // The business logo is drawn only when it decodes with a nonzero height.
        if (decodedLogo is not null && decodedLogo.Height > 0)
        {
            // Cap the business logo's width so a wide logo stays compact
            // above the issuer column.
            var logoWidth = System.Math.Min(76.5f, LogoWidth(decodedLogo, 46f));
            // The logo's height follows from the capped width and its aspect ratio. The logo is
            // centred in the issuer column, and the text starts 3pt below it.
            var logoHeight = LogoHeight(decodedLogo, logoWidth);
            DrawLogo(decodedLogo, left + (width - logoWidth) / 2f, y, logoWidth);
            y += logoHeight + 3f;
        }

        // Each issuer line is centred. Emphasised lines use the 12pt company paint and the rest
        // use the 8pt body paint.
        foreach (var line in ReceiptPresentationLabels.FiscalPageIssuerColumn(document.Issuer))
            y = DrawTextTop(
                line.Text,
                line.Emphasised ? _company : _body,
                left,
                y,
                width,
                SKTextAlign.Center
            );

        // The header rule sits below the taller of the issuer column and the
        // marks.
        var ruleY = System.Math.Max(
            y,
            DesignationTextSize + ((crest is null && fiscalStamp is null) ? 0f : 46f)
        ) + 9f;
        // Unlike the standard header, this rule spans the full content width.
        DrawDashedLine(Margin, ruleY, ContentRight, _tableBorder, on: 2f, off: 1.5f);
        _y = ruleY + 8f;
        // Here the header bottom and the content top are the same y.
        _firstPageHeaderBottom = _y;
    }

    /// <summary>
    /// Two 260.89pt columns side by side: the customer at the margin and the invoice number and
    /// date ending at ContentRight. rightX is 565.78 − 260.89 = 304.89, which leaves a 16pt gap
    /// between the columns.
    /// </summary>
    private void DrawFiscalParties(ReceiptDocument document)
    {
        const float columnWidth = 260.89f;
        const float rightX = ContentRight - columnWidth;
        var yLeft = _y;
        var yRight = _y;
        var customer = document.Customer;
        // No company name or logo here: the issuer block already prints those
        // in the header.
        yLeft = DrawTextTop("INVOICE TO:", _body, Margin, yLeft, columnWidth);
        // The TIN label is printed even when the customer has no TIN; the value is then empty.
        yLeft = DrawTextTop($"TIN: {customer.Tin?.Trim()}", _body, Margin, yLeft + 3f, columnWidth);
        // A blank name becomes WALK-IN CUSTOMER, and names are upper-cased. A blank phone falls
        // back to Value's default, N/A.
        yLeft = DrawTextTop($"NAMES: {Value(customer.Name, "WALK-IN CUSTOMER").ToUpperInvariant()}", _body, Margin, yLeft, columnWidth);
        yLeft = DrawTextTop($"PHONE: {Value(customer.Phone)}", _body, Margin, yLeft, columnWidth);

        yRight = DrawTextTop($"INVOICE NO: {HeaderReceiptNumber(document)}", _body, rightX, yRight, columnWidth);
        yRight = DrawTextTop($"DATE: {HeaderDate(document)}", _body, rightX, yRight, columnWidth);

        // Continues below the taller column. The gap is 18.5pt when neither a heading nor a
        // tourism-tax notice follows, and only 6pt otherwise, because those blocks add their own
        // spacing.
        _y = System.Math.Max(yLeft, yRight) + (PresentationHeading(document) is null && NoTourismTaxNotice(document) is null ? 18.5f : 6f);
    }

    /// <summary>
    /// Without fiscal data the document number is shown; otherwise the formatter's CisReceiptNumber
    /// is used.
    /// </summary>
    private static string HeaderReceiptNumber(ReceiptDocument document) =>
        document.Fiscal is null
            ? document.Identity.DocumentNumber
            : ReceiptFiscalFormatter.Format(document).CisReceiptNumber;

    /// <summary>
    /// Trims non-blank values. Blank or null values give the fallback, which is N/A unless another
    /// is passed.
    /// </summary>
    private static string Value(string? value, string fallback = "N/A") =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Non-fiscal documents show OccurredAt; fiscal ones show the formatter's date and time joined
    /// by a space.
    /// </summary>
    private static string HeaderDate(ReceiptDocument document)
    {
        if (document.Fiscal is null)
            return FiscalPartyDate(document.Identity.OccurredAt);
        var fiscal = ReceiptFiscalFormatter.Format(document);
        return $"{fiscal.Date} {fiscal.Time}";
    }

    /// <summary>
    /// Formats with the offset's own clock time and invariant digits, as day/month/year then
    /// 24-hour time.
    /// </summary>
    private static string FiscalPartyDate(DateTimeOffset value) =>
        value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for a blank value, otherwise the label, a space and the trimmed value.
    /// </summary>
    private static string? Labelled(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : $"{label} {value!.Trim()}";

    /// <summary>
    /// Prefers the colour mark, falling back to the black one.
    /// </summary>
    internal static SKBitmap? LoadRraMark() =>
        LoadEmbeddedImage("rra-receipt-logo-colour.png")
        ?? LoadEmbeddedImage("rra-receipt-logo.png");

    private static SKBitmap? LoadEmbeddedImage(string fileName)
    {
        // The resource name is the fixed namespace prefix plus the file name. A missing resource
        // gives a null stream and so a null bitmap. The caller owns and disposes the bitmap.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"GARNOTIA.DocumentRendering.Resources.{fileName}");
        return stream is null ? null : SKBitmap.Decode(stream);
    }

    // Title / metadata / barcode block in the header's right column.
    // Returns its bottom edge.
    private float DrawHeaderMeta(ReceiptDocument document)
    {
        // metaX 437.78 plus the 128pt width ends exactly at ContentRight (565.78), so this column
        // is flush with the right content edge.
        const float metaX = 437.78f;
        var y = DesignationTextSize;
        // Title, optional refund reference and metadata lines come from A4ReceiptV1Display; this
        // method only positions them.
        var header = A4ReceiptV1Display.Header(document);
        y = DrawTextTop(header.DocumentTitle, _documentType, metaX, y, 128f);
        // The refund reference line appears only when one is set, 2pt below the title.
        if (!string.IsNullOrWhiteSpace(header.RefundReference))
            y = DrawTextTop(
                $"REF. NORMAL RECEIPT#: {header.RefundReference}",
                _sectionHeading,
                metaX,
                y + 2f,
                128f
            );
        // 7pt separates the title block from the metadata lines.
        y += 7f;
        foreach (var line in header.MetadataLines)
            y = DrawTextTop(line, _body, metaX, y, 128f);
        // The barcode is 128 × 20pt and sits 7pt below the last metadata line. The returned
        // bottom, y + 27, includes it.
        DrawBarcode(document, metaX, y + 7f, 128f, 20f);
        return y + 7f + 20f;
    }

    /// <summary>
    /// Standard customer block: a heading, the name (falling back to "Walk-in customer"), then
    /// phone and TIN lines, which are skipped when blank.
    /// </summary>
    private void DrawCustomer(ReceiptCustomer customer)
    {
        _y += 2f;
        _y = DrawTextTop("CUSTOMER:", _sectionHeading, Margin, _y, ContentWidth);
        _y = DrawTextTop(string.IsNullOrWhiteSpace(customer.Name) ? "Walk-in customer" : customer.Name.Trim(), _customerName, Margin, _y + 1f, ContentWidth);
        if (!string.IsNullOrWhiteSpace(customer.Phone))
            _y = DrawTextTop($"Phone : {customer.Phone.Trim()}", _body, Margin, _y, ContentWidth);
        if (!string.IsNullOrWhiteSpace(customer.Tin))
            _y = DrawTextTop($"TIN : {customer.Tin.Trim()}", _body, Margin, _y, ContentWidth);
        // An 18.5pt gap follows the customer block.
        _y += 18.5f;
        // Passes both this block's bottom and the header's right-column bottom to
        // ResolveFirstPageItemsTop, which sets where the rest of the first page starts.
        _y = A4ReceiptV1Layout.ResolveFirstPageItemsTop(_y, _firstPageHeaderBottom);
    }

    /// <summary>
    /// Always null on the standard layout. The fiscal value decides both whether the notice is
    /// drawn and the gap DrawFiscalParties leaves.
    /// </summary>
    private string? NoTourismTaxNotice(ReceiptDocument document) =>
        !_layout.UsesFiscalChrome
            ? null
            : FiscalReceiptPresentation.From(document).NoTourismTaxNotice;

    /// <summary>
    /// An explicit heading wins. When it is blank the non-original designation is used, and if that
    /// is blank too the result is null and no heading is drawn.
    /// </summary>
    private static string? PresentationHeading(ReceiptDocument document)
    {
        var heading = document.Presentation.Heading;
        if (string.IsNullOrWhiteSpace(heading))
            heading = ReceiptPresentationLabels.NonOriginalDesignation(document);
        return string.IsNullOrWhiteSpace(heading) ? null : heading.Trim();
    }

    /// <summary>
    /// Draws the optional blocks between the parties and the table in a fixed order: the heading,
    /// the fiscal refund block, the sub-heading, the tourism-tax notice and the standard warning
    /// banner. Each block advances _y only when drawn.
    /// </summary>
    private void DrawPresentation(ReceiptDocument document)
    {
        var heading = PresentationHeading(document);
        if (heading is not null)
        {
            _y += 4f;
            // The fiscal copy prints the designation in its larger type; the
            // standard copy uses the document reference type.
            _y = DrawTextTop(
                heading,
                _layout.UsesFiscalChrome ? _designation : _documentReference,
                Margin,
                _y,
                ContentWidth,
                SKTextAlign.Center
            );
        }

        if (_layout.UsesFiscalChrome)
        {
            var fiscal = FiscalReceiptPresentation.From(document);
            // The refund block appears only on the fiscal layout and only with a refund title. The
            // reference line inside it is optional too.
            if (fiscal.RefundTitle is not null)
            {
                _y = DrawTextTop(
                    fiscal.RefundTitle,
                    _sectionHeading,
                    Margin,
                    _y,
                    ContentWidth,
                    SKTextAlign.Center
                );
                if (fiscal.RefundReference is not null)
                    _y = DrawTextTop(
                        $"REF. NORMAL RECEIPT#: {fiscal.RefundReference}",
                        _sectionHeading,
                        Margin,
                        _y,
                        ContentWidth,
                        SKTextAlign.Center
                    );
                // The narrow rule under the block is centered on the content.
                const float ruleWidth = 161.334f;
                // Centres the 161.334pt rule: 28 + (537.78 − 161.334) / 2 = 216.223, so it runs to
                // x 377.557.
                var ruleLeft = Margin + (ContentWidth - ruleWidth) / 2f;
                _y += 4f;
                DrawDashedLine(ruleLeft, _y, ruleLeft + ruleWidth, _tableBorder, on: 2f, off: 1.5f);
                _y += 4f;
                // Newlines become spaces so the note wraps as one paragraph at the content width
                // instead of keeping its own breaks.
                _y = DrawTextTop(
                    fiscal.RefundApprovalNote.Replace('\n', ' '),
                    _sectionHeading,
                    Margin,
                    _y,
                    ContentWidth,
                    SKTextAlign.Center
                );
                _y += 5f;
            }
        }

        // The sub-heading has lines that repeat the title, refund or training text filtered out. A
        // null result skips this block.
        var subHeading = PresentationSubHeading(document);
        if (!string.IsNullOrWhiteSpace(subHeading))
        {
            _y = DrawTextTop(
                subHeading,
                _sectionHeading,
                Margin,
                _y,
                ContentWidth,
                SKTextAlign.Center
            );
            _y += 5f;
        }

        var notice = NoTourismTaxNotice(document);
        if (notice is not null)
        {
            _y += 6f;
            // The notice is flattened to one paragraph and upper-cased before centring.
            _y = DrawTextTop(
                notice.Replace('\n', ' ').ToUpperInvariant(),
                _bodyBold,
                Margin,
                _y,
                ContentWidth,
                SKTextAlign.Center
            );
            // No separating rule, only spacing toward the item block.
            _y += 6f;
        }

        // The standard layout shows the warning here between two dashed rules. The fiscal layout
        // prints it under the table in DrawNotOfficialWarning instead.
        if (!_layout.UsesFiscalChrome && !string.IsNullOrWhiteSpace(document.Presentation.Warning))
        {
            _y += 4f;
            DrawDashedLine(Margin, _y, ContentRight, _tableBorder, on: 2f, off: 1.5f);
            _y += 4f;
            _y = DrawTextTop(
                document.Presentation.Warning.Trim(),
                _sectionHeading,
                Margin,
                _y,
                ContentWidth,
                SKTextAlign.Center
            );
            // The lower rule sits 3pt under the warning text. _y then moves 12pt past the text,
            // 9pt beyond the rule.
            DrawDashedLine(Margin, _y + 3f, ContentRight, _tableBorder, on: 2f, off: 1.5f);
            _y += 12f;
        }
    }

    /// <summary>
    /// Lines become nullable so blank padding rows can be appended. For example, three lines with a
    /// minimum of eight rows gives five null rows drawn as empty ruled rows.
    /// </summary>
    private void DrawItems(ReceiptDocument document)
    {
        var rows = document.Lines.Cast<ReceiptLine?>().ToList();
        while (rows.Count < MinimumRowsForStyle) rows.Add(null);
        StartTableSegment(document);

        var itemCounter = 0;
        foreach (var row in rows)
        {
            // Each row's height is measured before drawing, so the break is decided before any of
            // the row reaches the page.
            var height = RowHeight(row);
            // When the row would pass ContentBottom, the current page's box is closed, a
            // continuation page is opened and the table header is drawn again before the row.
            if (_y + height > ContentBottom)
            {
                FinishTableSegment();
                Begin(document, false);
                StartTableSegment(document);
            }

            // Only real rows advance the counter, so numbering counts items and the padding rows
            // get none.
            DrawItemRow(row, height, row is null ? null : ++itemCounter);
        }

        FinishTableSegment();
        DrawNotOfficialWarning(document);
    }

    /// <summary>
    /// The fiscal copy's warning, drawn centred in large bold type under the
    /// item table.
    /// </summary>
    private void DrawNotOfficialWarning(ReceiptDocument document)
    {
        // Only the fiscal layout draws the warning here, and only when a warning is set.
        if (!_layout.UsesFiscalChrome) return;
        if (string.IsNullOrWhiteSpace(document.Presentation.Warning)) return;
        // Separated from the item block by a 10pt gap.
        _y += 10f;
        // Only the first line's height is checked. If it does not fit, Begin moves to a
        // continuation page and resets _y, which drops the 10pt gap.
        if (_y + LineHeight(_notOfficialWarning) > ContentBottom)
            Begin(document, false);
        _y = DrawTextTop(
            document.Presentation.Warning.Trim(),
            _notOfficialWarning,
            Margin,
            _y,
            ContentWidth,
            SKTextAlign.Center
        );
    }

    private void StartTableSegment(ReceiptDocument document)
    {
        // Requires room for the header plus one minimum row. For example, at _y 790 the sum is 790
        // + 15 + 13.375 = 818.375 > 813.89, so the header moves to a new page.
        if (_y + TableHeaderHeight + MinimumTableRowHeight > ContentBottom)
            Begin(document, false);

        // The segment top is taken before the header, so the box drawn later encloses the header
        // row.
        _tableSegmentTop = _y;
        DrawTableHeader();
        // After the header the segment already has height, so even a segment with no rows gets
        // boxed.
        _tableSegmentBottom = _y;
    }

    // Left-aligned header row over the item columns.
    private void DrawTableHeader()
    {
        // Labels are added in drawn-column order, matching Col, and label i uses column i's
        // position. The layout's weights must therefore have one entry per label.
        var top = _y;
        var labels = new List<string>();
        if (_layout.ShowsItemCounter) labels.Add("N0");
        labels.Add("Code");
        labels.Add("Item");
        if (_layout.ShowsItemTaxColumn) labels.Add("Tax");
        labels.AddRange(["Qty", "Unit Price", "Total"]);
        for (var i = 0; i < labels.Count; i++)
            DrawTextTop(
                labels[i],
                _tableHeader,
                ColumnX(i) + 3f,
                top + 2.5f,
                ColumnWidth(i) - 6f
            );
        // The header rule uses the heavier 1.4pt stroke; the rows below use light dashed rules.
        _y += TableHeaderHeight;
        DrawSolidLine(Margin, _y, ContentRight, _tableHeaderRule);
    }

    /// <summary>
    /// A null row draws only its rule. Every row advances _y by its measured height and extends the
    /// segment bottom for the box.
    /// </summary>
    private void DrawItemRow(ReceiptLine? row, float height, int? counter = null)
    {
        var top = _y;
        if (row is not null)
        {
            // Columns: # · Code · Item · Tax · Qty · Unit Price · Total
            // (# and Tax only where the layout shows them).
            if (_layout.ShowsItemCounter && counter is not null)
                DrawTextTop(
                    counter.Value.ToString(CultureInfo.InvariantCulture),
                    _tableBody,
                    ColumnX(0) + 3f,
                    top + 2.5f,
                    ColumnWidth(0) - 6f
                );
            // A null or blank code draws nothing, because DrawTextTop returns early on blank text.
            DrawCell(row.Code, ItemColumn.Code, top);
            DrawItemCell(row, top);
            if (_layout.ShowsItemTaxColumn)
                DrawCell(TaxColumnText(row) ?? "-", ItemColumn.Tax, top);
            DrawCell(Number(row.Quantity), ItemColumn.Quantity, top);
            DrawCell(Money(row.UnitPrice), ItemColumn.UnitPrice, top);
            DrawCell(TotalText(row), ItemColumn.Total, top);
        }
        _y += height;
        _tableSegmentBottom = _y;
        // Each row, the last one included, gets a light dashed rule under it. The box's bottom
        // edge is drawn over the last rule later.
        DrawDashedLine(Margin, _y, ContentRight, _rowRule, on: 2f, off: 1.5f);
    }

    /// <summary>
    /// Maps the logical column to its drawn index and keeps 3pt of padding each side and 2.5pt at
    /// the top.
    /// </summary>
    private void DrawCell(string text, ItemColumn column, float top)
    {
        var index = Col(column);
        DrawTextTop(text, _tableBody, ColumnX(index) + 3f, top + 2.5f, ColumnWidth(index) - 6f);
    }

    /// <summary>
    /// The discount note is drawn in italic right under the name's last line. On the standard
    /// layout the note is null and nothing is drawn. RowHeight reserves its room through ItemText.
    /// </summary>
    private void DrawItemCell(ReceiptLine row, float top)
    {
        var x = ColumnX(Col(ItemColumn.Item)) + 3f;
        var width = ColumnWidth(Col(ItemColumn.Item)) - 6f;
        var bottom = DrawTextTop(row.Name, _tableBody, x, top + 2.5f, width);
        DrawTextTop(DiscountNote(row, _layout.UsesFiscalChrome), _tableBodyItalic, x, bottom, width);
    }

    // Draws a box around the item table. Close it when the block finishes
    // (after a page break or at the end of the items).
    private void FinishTableSegment()
    {
        // Segments are reset to zero after boxing, so this returns when no segment was started
        // since the last call.
        if (_tableSegmentBottom <= _tableSegmentTop)
            return;
        _canvas!.DrawRect(
            new SKRect(Margin, _tableSegmentTop, ContentRight, _tableSegmentBottom),
            _tableBorder
        );
        // Vertical dividers start at column 1, because the left edge of column 0 is the box's own
        // side.
        for (var column = 1; column < ColumnCount; column++)
        {
            var x = ColumnX(column);
            DrawSolidLine(x, _tableSegmentTop, x, _tableSegmentBottom, _tableBorder);
        }

        // Resetting here makes a second call without a new segment do nothing.
        _tableSegmentTop = 0f;
        _tableSegmentBottom = 0f;
    }

    private void DrawFooterArea(ReceiptDocument document)
    {
        // An 11pt gap separates the table or warning from the footer.
        _y += 11f;

        // Measures both footer columns first so the whole footer and the closing note, with its
        // 26pt gap, move together to a new page if they would not fit.
        var footerHeight = System.Math.Max(MeasureLeftFooter(document), MeasureSummary(document));
        var closingHeight = MeasureClosingNote(document);
        // A page break here resets _y to the continuation header's bottom, and the whole footer
        // starts there.
        if (_y + footerHeight + closingHeight > ContentBottom)
        {
            Begin(document, firstPage: false);
        }

        // The summary box hugs the right content edge.
        const float summaryWidth = 213.25f;
        var left = Margin;
        var right = ContentRight;
        // The summary starts at 565.78 − 213.25 = 352.53. The left block ends 14pt before it at
        // 338.53, so from the margin it is 310.53pt wide.
        var x = right - summaryWidth;
        // Keep a fixed gap between the data block and the summary.
        var leftFooterRight = x - FiscalQrRightMargin;
        var yLeft = DrawLeftFooter(document, left, _y, leftFooterRight - left);
        var yRight = DrawSummary(document, x, _y, summaryWidth);
        // Continues below the taller of the two footer columns.
        _y = System.Math.Max(yLeft, yRight);

        if (!_layout.UsesFiscalChrome)
        {
            // On the standard layout a compact form of the warning goes under the summary box,
            // centred in the summary's width, when CompactWarning returns one.
            var compactWarning = ReceiptPresentationLabels.CompactWarning(document.Presentation.Warning);
            if (compactWarning is not null)
            {
                _y += 6f;
                _y = DrawTextTop(
                    compactWarning,
                    _body,
                    x,
                    _y,
                    summaryWidth,
                    SKTextAlign.Center
                );
            }
        }

        // The closing note is drawn here only on the fiscal layout; the standard layout prints the
        // note in the left footer.
        if (_layout.UsesFiscalChrome && !string.IsNullOrWhiteSpace(document.Presentation.Note))
        {
            _y += 26f;
            // Re-checked here because the first check can pass while the summary is drawn taller
            // than measured. The measure counts the 26pt gap just added.
            if (_y - 26f + MeasureClosingNote(document) > ContentBottom)
            {
                Begin(document, firstPage: false);
                // On a new page the note starts 6pt below the continuation header rather than
                // 26pt.
                _y += 6f;
            }

            _y = DrawTextTop(document.Presentation.Note.Trim(), _body, Margin, _y, ContentWidth, SKTextAlign.Center);
        }
    }

    /// <summary>The closing thank-you/policy note, when the fiscal copy has one.</summary>
    private float MeasureClosingNote(ReceiptDocument document)
    {
        // Returns 0 when the note is not drawn here. Otherwise it returns the 26pt gap plus the
        // wrapped line count times 10.24; for example, two lines give 26 + 20.48 = 46.48.
        if (!_layout.UsesFiscalChrome
            || string.IsNullOrWhiteSpace(document.Presentation.Note))
            return 0f;
        return 26f + Wrap(document.Presentation.Note.Trim(), _body, ContentWidth).Count * LineHeight(_body);
    }

    // Terms, then the SDC block.
    private float DrawLeftFooter(ReceiptDocument document, float x, float y, float width)
    {
        if (!_layout.UsesFiscalChrome)
        {
            // Standard layout keeps the thank-you/policy note.
            y = DrawTextTop("NOTE :", _sectionHeading, x, y, width);
            // A blank note prints N/A under the NOTE heading.
            y = DrawTextTop(string.IsNullOrWhiteSpace(document.Presentation.Note) ? "N/A" : document.Presentation.Note.Trim(), _body, x, y + 2f, width);
        }

        if (document.Fiscal is null) return y;
        var fiscal = ReceiptFiscalFormatter.Format(document);
        // Nudge the SDC block down toward the summary.
        y += 5f;
        const float gap = 8f;
        // Splits the width into two equal halves around an 8pt gap. For example, 310.53 gives
        // halves of (310.53 − 8) / 2 = 151.265, with the codes half starting 159.265pt from x.
        var codesWidth = (width - gap) / 2f;
        var codesX = x + codesWidth + gap;
        var sdcWidth = width - codesWidth - gap;
        if (_layout.UsesFiscalChrome)
        {
            // The fiscal layout draws the grouped SDC text across the full width and keeps the
            // verification QR in the right half.
            return DrawGroupedSdcInformation(document, fiscal, x, y, width, codesX, sdcWidth);
        }
        // Standard layout: the SDC data lines fill the left half, starting 1.5pt below the
        // heading, and blank values are skipped.
        var sdcY = DrawTextTop("SDC INFORMATION", _fiscalHeading, x, y, codesWidth) + 1.5f;
        sdcY = FiscalLine("DATE:", fiscal.Date, x, sdcY, codesWidth);
        sdcY = FiscalLine("TIME:", fiscal.Time, x, sdcY, codesWidth);
        sdcY = FiscalLine("INVOICE #:", fiscal.InvoiceNumber, x, sdcY, codesWidth);
        sdcY = FiscalLine("RECEIPT #:", fiscal.ReceiptNumber, x, sdcY, codesWidth);
        sdcY = FiscalLine("SDC ID:", fiscal.SdcId, x, sdcY, codesWidth);
        sdcY = FiscalLine("MRC:", fiscal.MrcNumber, x, sdcY, codesWidth);
        // With a verification QR the codes block is drawn; otherwise only the authority mark is
        // drawn.
        var codesBottom = fiscal.ShowVerificationQr ? DrawFiscalCodes(fiscal, codesX, y, sdcWidth) : DrawFiscalLogo(codesX, y, sdcWidth);
        y = System.Math.Max(sdcY, codesBottom);

        // Internal data and signature need a verification QR. They span the full width below both
        // halves.
        if (!fiscal.ShowVerificationQr) return y;
        y += 4f;
        y = FiscalLine("INTERNAL DATA:", fiscal.InternalData, x, y, width);
        return FiscalLine("SIGNATURE:", fiscal.Signature, x, y, width);
    }

    /// <summary>
    /// Standard summary. The dashed box is drawn first using MeasureSummary's height, and the rows
    /// are drawn inside it. Spacing changed here needs the same change in MeasureSummary for the
    /// box to keep fitting the rows.
    /// </summary>
    private float DrawSummary(ReceiptDocument document, float x, float y, float width)
    {
        if (_layout.UsesFiscalChrome)
            return DrawFiscalSummary(document, x, y, width);

        var height = MeasureSummary(document);
        var box = new SKRect(x, y, x + width, y + height);
        DrawDashedRect(box, _summaryBorder, 3f, 2f);
        var innerX = x + 8f;
        // Leaves 8pt of padding each side: 213.25 − 16 = 197.25pt for the rows.
        var valueWidth = width - NotOfficialWarningTextSize;
        var rowY = y + 8f;
        var summary = A4ReceiptV1Display.Summary(document, fiscal: false);
        if (summary.ShowTaxExclusive)
        {
            rowY = SummaryLine(
                "Tax Exclusive",
                summary.TaxExclusiveAmount,
                document.Presentation.CurrencyCode,
                innerX,
                rowY,
                valueWidth,
                true
            );
            // The 7pt after the tax-exclusive row is counted in MeasureSummary as line + 7.
            rowY += 7f;
        }
        if (summary.DiscountAmount is { } discountAmount)
        {
            rowY = SummaryLine(
                summary.DiscountLabel,
                discountAmount,
                document.Presentation.CurrencyCode,
                innerX,
                rowY,
                valueWidth,
                true
            );
            // The 4pt after the discount row is counted in MeasureSummary as line + 4.
            rowY += 4f;
        }

        if (summary.Taxes.Count > 0)
        {
            foreach (var tax in summary.Taxes)
                rowY = SummaryLine(
                    tax.Label,
                    tax.Amount,
                    document.Presentation.CurrencyCode,
                    innerX,
                    rowY,
                    valueWidth,
                    false
                );
            // 11pt down to the rule and 7pt after it make the 18pt (DesignationTextSize) that
            // MeasureSummary adds for the tax block.
            rowY += AmountTextSize + 3f;
            DrawSolidLine(innerX, rowY, innerX + valueWidth, _tableBorder);
            rowY += 7f;
        }

        // Complementary documents show COMP. instead of the currency-prefixed grand total.
        var totalWords = document.Totals.IsComplementary
            ? "COMP."
            : CurrencyPrefix(document.Totals.GrandTotal, document.Presentation.CurrencyCode);
        rowY = SummaryTextLine("Total", totalWords, innerX, rowY, valueWidth, true);
        rowY = SummaryLine(
            "Amount Paid",
            document.Totals.PaidTotal,
            document.Presentation.CurrencyCode,
            innerX,
            rowY,
            valueWidth,
            true
        );
        // Pipe separators in the payment methods become middle dots.
        if (!string.IsNullOrWhiteSpace(document.Presentation.PaymentMethods))
            rowY = SummaryTextLine(
                "Payment",
                document.Presentation.PaymentMethods.Replace("|", " · ", StringComparison.Ordinal),
                innerX,
                rowY,
                valueWidth,
                false
            );

        rowY += 5f;
        DrawSolidLine(innerX, rowY, innerX + valueWidth, _tableBorder);
        // The 5pt before and 7pt after this rule are MeasureSummary's final 12pt.
        rowY += 7f;
        // Balance is grand total minus paid. An overpayment gives a negative amount, formatted
        // with a minus sign after the currency code. The row uses the larger emphasis paint.
        SummaryLine(
            "Balance",
            document.Totals.GrandTotal - document.Totals.PaidTotal,
            document.Presentation.CurrencyCode,
            innerX,
            rowY,
            valueWidth,
            true,
            emphasis: true
        );
        // Returns the box's measured bottom, not the last row's bottom.
        return box.Bottom;
    }

    /// <summary>
    /// Fiscal summary: the total, per-tax rows with a Total Tax row, the payment method and the
    /// item count, inside a dashed box sized by MeasureFiscalSummary.
    /// </summary>
    private float DrawFiscalSummary(ReceiptDocument document, float x, float y, float width)
    {
        var height = MeasureFiscalSummary(document);
        var box = new SKRect(x, y, x + width, y + height);
        DrawDashedRect(box, _summaryBorder, 3f, 2f);
        var innerX = x + 8f;
        var valueWidth = width - NotOfficialWarningTextSize;
        var rowY = y + 8f;
        var currency = document.Presentation.CurrencyCode;
        var summary = A4ReceiptV1Display.Summary(document, fiscal: true);
        // The label is TOTAL, followed by the upper-cased currency code when one is set. The value
        // is the plain amount without a currency prefix.
        rowY = SummaryTextLine(
                string.IsNullOrWhiteSpace(currency)
            ? "TOTAL"
            : $"TOTAL {currency.Trim().ToUpperInvariant()}",
                document.Totals.IsComplementary ? "COMP." : Money(document.Totals.GrandTotal),
                innerX,
                rowY,
                valueWidth,
                true
            );
        rowY += 4f;
        if (summary.Taxes.Count > 0)
        {
            foreach (var tax in summary.Taxes)
                rowY = SummaryTextLine(tax.Label, Money(tax.Amount), innerX, rowY, valueWidth, false);
            // The Total Tax row is why MeasureFiscalSummary counts one more line than there are
            // taxes.
            rowY = SummaryTextLine("Total Tax", Money(document.Totals.TaxTotal), innerX, rowY, valueWidth, false);
            rowY += AmountTextSize + 3f;
            DrawSolidLine(innerX, rowY, innerX + valueWidth, _tableBorder);
            rowY += 7f;
        }
        if (!string.IsNullOrWhiteSpace(document.Presentation.PaymentMethods))
            rowY = SummaryTextLine(
                "Payment method",
                document.Presentation.PaymentMethods.Replace("|", " · ", StringComparison.Ordinal),
                innerX,
                rowY,
                valueWidth,
                false
            );
        // The item count is the number of document lines, not the padded row count.
        SummaryTextLine(
            "Number of items",
            document.Lines.Count.ToString(CultureInfo.InvariantCulture),
            innerX,
            rowY,
            valueWidth,
            false
        );
        // Returns the measured box bottom.
        return box.Bottom;
    }

    private float MeasureFiscalSummary(ReceiptDocument document)
    {
        var line = LineHeight(_body);
        var summary = A4ReceiptV1Display.Summary(document, fiscal: true);
        // Starts from 16pt of padding, the total row and its 4pt gap. For example, with two taxes
        // and no payment the total is 30.24 + 30.72 + 8 + 15 + 10.24 = 94.2pt.
        var height = NotOfficialWarningTextSize + line + 4f;
        if (summary.Taxes.Count > 0) height += line * (summary.Taxes.Count + 1) + AmountTextSize + 15f;
        if (!string.IsNullOrWhiteSpace(document.Presentation.PaymentMethods))
            height += line * SummaryValueLines(document.Presentation.PaymentMethods.Replace("|", " · ", StringComparison.Ordinal));
        return height + line;
    }

    private float MeasureSummary(ReceiptDocument document)
    {
        if (_layout.UsesFiscalChrome) return MeasureFiscalSummary(document);
        var line = LineHeight(_body);
        // Starts from the 16pt of vertical padding (8pt top and bottom) and adds the optional
        // rows.
        var height = NotOfficialWarningTextSize;
        var summary = A4ReceiptV1Display.Summary(document, fiscal: false);
        if (summary.ShowTaxExclusive)
            height += line + 7f;
        if (summary.DiscountAmount.HasValue)
            height += line + 4f;
        if (summary.Taxes.Count > 0)
            height += line * (summary.Taxes.Count + 1) + DesignationTextSize;
        if (!string.IsNullOrWhiteSpace(document.Presentation.PaymentMethods))
            height += line;
        // The three fixed rows (Total, Amount Paid, Balance) plus the 12pt around the final rule.
        // With no optional rows the box is 16 + 30.72 + 12 = 58.72pt.
        return height + line * 3 + 12f;
    }

    private float MeasureLeftFooter(ReceiptDocument document)
    {
        if (_layout.UsesFiscalChrome) return MeasureFiscalLeftFooter(document);
        // Wraps the note at a fixed 268.89pt. A null note is measured as N/A.
        const float leftWidth = 268.89f;
        var height = LineHeight(_sectionHeading) + 2f + Wrap(document.Presentation.Note ?? "N/A", _body, leftWidth).Count * LineHeight(_body);
        if (document.Fiscal is null) return height;
        // The SDC block takes 8pt, the heading and six data lines. The QR case adds 61pt and two
        // more lines for the internal data and the signature.
        var sdcHeight = 8f + LineHeight(_fiscalHeading) + LineHeight(_fiscal) * 6f;
        if (ReceiptFiscalPresentationPolicy.ShouldRenderQrCode(document))
            sdcHeight += 61f + LineHeight(_fiscal) * 2f;
        return height + sdcHeight;
    }

    private float MeasureFiscalLeftFooter(ReceiptDocument document)
    {
        if (document.Fiscal is null) return 0f;
        var line = LineHeight(_fiscal);
        // A fixed allowance for the grouped SDC text: the heading, 1.5pt, nine lines, then 3pt and
        // 30pt for the rules and spacing. With a QR the block is at least the QR's 60pt.
        var groups = LineHeight(_fiscalHeading) + 1.5f + line * 9f + 3f + 30f;
        return !ReceiptFiscalPresentationPolicy.ShouldRenderQrCode(document)
            ? groups
            : System.Math.Max(groups, FiscalVerificationQrSize);
    }

    /// <summary>
    /// 114.405 is the value box of a summary row: 197.25pt of row width × 0.58.
    /// </summary>
    private int SummaryValueLines(string value) => Wrap(value, _body, 114.405f).Count;

    /// <summary>
    /// Prefixes the amount with the currency code, or RWF when none is set, before drawing the row.
    /// </summary>
    private float SummaryLine(string label, decimal value, string? currencyCode, float x, float y, float width, bool bold, bool emphasis = false) =>
        SummaryTextLine(label, CurrencyPrefix(value, currencyCode), x, y, width, bold, emphasis);

    /// <summary>
    /// The label takes the left 58% and the value is right-aligned in a 58% box starting at 42%,
    /// ending at x + width. Only the value's bottom is returned. Emphasis uses the 10pt bold paint,
    /// bold uses 8pt bold, and otherwise 8pt regular.
    /// </summary>
    private float SummaryTextLine(string label, string value, float x, float y, float width, bool bold, bool emphasis = false)
    {
        var paint = emphasis ? _customerName : bold ? _bodyBold : _body;
        DrawTextTop(label, paint, x, y, width * 0.58f);
        return DrawTextTop(value, paint, x + width * 0.42f, y, width * 0.58f, SKTextAlign.Right);
    }

    private float DrawGroupedSdcInformation(ReceiptDocument document, ReceiptFiscalDisplay fiscal, float x, float y, float width, float codesX, float codesWidth)
    {
        // Draws the QR first at the right of the codes column, then three ruled groups of SDC
        // lines and the version line beneath.
        const float gapAfterSdcInformation = 8f;
        // Keep the group's text clear of the verification code.
        var groupWidth = System.Math.Max(1f, FiscalQrLeft(codesX, codesWidth) - x - gapAfterSdcInformation);
        // Without a QR nothing is drawn here, and the codes bottom is just the starting y.
        var codesBottom = fiscal.ShowVerificationQr ? DrawFiscalCodes(fiscal, codesX, y, codesWidth) : y;
        y = DrawTextTop("SDC INFORMATION", _fiscalHeading, x, y, groupWidth) + 1.5f;
        y = GroupRule(x, y, 150f) + 5f;
        y = SdcLine("Date :", $"{fiscal.Date}   Time: {fiscal.Time}", x, y, groupWidth);
        y = SdcLine("SDC ID :", fiscal.SdcId, x, y, groupWidth);
        y = SdcLine("Receipt Number :", ReceiptNumberWithCode(fiscal), x, y, groupWidth);
        var legal = FiscalReceiptPresentation.From(document);
        // Internal data and signature lines appear only when the fiscal presentation has them.
        if (legal.InternalData is not null)
            y = SdcLine("Internal Data :", legal.InternalData, x, y, groupWidth);
        if (legal.Signature is not null)
            y = SdcLine("Receipt Signature :", legal.Signature, x, y, groupWidth);
        y = GroupRule(x, y + 5f, 150f) + 5f;
        y = SdcLine("Receipt Number :", fiscal.CisReceiptNumber, x, y, groupWidth);
        y = SdcLine("Date :", $"{fiscal.CisDate}   Time: {fiscal.CisTime}", x, y, groupWidth);
        y = SdcLine("MRC :", fiscal.MrcNumber, x, y, groupWidth);
        y = GroupRule(x, y + 5f, 150f) + 5f + 1f;
        // The version line uses the full width, below the QR's left edge.
        y = DrawTextTop(CisVersionLine(document), _fiscal, x, y, width);
        // Returns the lower of the text bottom and the QR bottom.
        return System.Math.Max(y, codesBottom);
    }

    private static string ReceiptNumberWithCode(ReceiptFiscalDisplay fiscal)
    {
        // Splits on spaces and wraps the last token in parentheses; for example "12/34 NS" becomes
        // "12/34 (NS)". A single token is returned unchanged.
        var tokens = fiscal.ReceiptNumber.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length < 2
            ? fiscal.ReceiptNumber
            : $"{string.Join(' ', tokens[..^1])} ({tokens[^1]})";
    }

    /// <summary>
    /// The version line is derived from the presentation footer by ReceiptPresentationLabels.
    /// </summary>
    private static string CisVersionLine(ReceiptDocument document) =>
        ReceiptPresentationLabels.FiscalVersionLine(document.Presentation.Footer);

    // The verification QR is at most FiscalVerificationQrSize, shrinking with
    // a narrow column while keeping the right indent.
    private static float FiscalQrSizeFor(float columnWidth) =>
        System.Math.Min(columnWidth - FiscalQrRightMargin, FiscalVerificationQrSize);

    // Left edge of the verification QR: right-aligned inside the column,
    // leaving the right indent.
    private static float FiscalQrLeft(float columnX, float columnWidth) =>
        columnX + columnWidth - FiscalQrRightMargin - FiscalQrSizeFor(columnWidth);

    /// <summary>
    /// Thin black separator above each SDC data group.
    /// </summary>
    private float GroupRule(float x, float y, float width)
    {
        // Returns 1pt below the rule so the next line clears it.
        DrawSolidLine(x, y, x + width, _sdcGroupRule);
        return y + 1f;
    }

    /// <summary>
    /// One "<c>Label : Value</c>" SDC line: label and value 3pt apart, the
    /// value wrapping at the column width.
    /// </summary>
    private float SdcLine(string label, string value, float x, float y, float width)
    {
        // A blank value skips the label too, so absent fields take no space.
        if (string.IsNullOrWhiteSpace(value)) return y;
        DrawTextTop(label, _fiscal, x, y, width);
        // The value starts 3pt after the label's measured width. Its width is floored at 1pt, so a
        // long label makes the value wrap character by character instead of getting zero width.
        var valueX = x + _fiscal.MeasureText(label) + 3f;
        return DrawTextTop(value?.Trim() ?? string.Empty, _fiscal, valueX, y, System.Math.Max(1f, x + width - valueX));
    }

    // Borderless data pair: upper-case label and value separated by a fixed
    // 3pt gap, the value wrapping on its own continuation lines.
    private float FiscalLine(string label, string? value, float x, float y, float width)
    {
        // Same as SdcLine but with an upper-cased label. Blank values draw nothing and return y.
        if (string.IsNullOrWhiteSpace(value)) return y;
        var upper = label.ToUpperInvariant();
        DrawTextTop(upper, _fiscal, x, y, width);
        var valueStart = x + _fiscal.MeasureText(upper) + 3f;
        return DrawTextTop(
            value.Trim(),
            _fiscal,
            valueStart,
            y,
            System.Math.Max(1f, x + width - valueStart)
        );
    }

    /// <summary>
    /// The verification QR code; outside the fiscal layout it is paired with
    /// the tax-authority mark, side by side when the column is wide enough,
    /// otherwise stacked.
    /// </summary>
    private float DrawFiscalCodes(ReceiptFiscalDisplay fiscal, float x, float y, float width)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // Encodes the payload at the lowest error-correction level, which gives the fewest modules
        // for a given payload. The data is disposed at the end of the method.
        using var data = generator.CreateQrCode(fiscal.QrPayload, QRCoder.QRCodeGenerator.ECCLevel.L);
        if (_layout.UsesFiscalChrome)
        {
            // Fiscal layout: only the QR, right-aligned with a 14pt right indent.
            var verificationQrSize = FiscalQrSizeFor(width);
            DrawQr(data, FiscalQrLeft(x, width), y, verificationQrSize);
            return y + verificationQrSize;
        }

        // Outside the fiscal layout the authority mark is loaded on each call and disposed at the
        // end.
        using var logo = LoadRraMark();

        // Side by side needs 52 + 48 + 5 = 105pt. The standard codes half of 151.265pt meets that.
        if (logo is not null && width >= FiscalQrSize + FiscalRraLogoWidth + FiscalCodeGap)
        {
            var logoHeight = LogoHeight(logo, FiscalRraLogoWidth);
            DrawQr(data, x, y, FiscalQrSize);
            // The mark is centred vertically against the QR, and the block's height is the taller
            // of the two.
            DrawLogo(logo, x + FiscalQrSize + FiscalCodeGap, y + (FiscalQrSize - logoHeight) / 2f, FiscalRraLogoWidth);
            return y + System.Math.Max(FiscalQrSize, logoHeight);
        }

        // Stacked: the QR is centred and shrinks to the column width. The mark goes under it,
        // left-aligned, after a 5pt gap.
        var size = System.Math.Min(FiscalQrSize, width);
        var qrX = x + (width - size) / 2f;
        DrawQr(data, qrX, y, size);
        if (logo is null) return y + size;

        var stackedLogoWidth = System.Math.Min(FiscalRraLogoWidth, width);
        var stackedLogoHeight = LogoHeight(logo, stackedLogoWidth);
        DrawLogo(logo, x, y + size + FiscalCodeGap, stackedLogoWidth);
        return y + size + FiscalCodeGap + stackedLogoHeight;
    }

    private float DrawFiscalLogo(float x, float y, float width)
    {
        // Used when no verification QR is shown. A missing mark returns y with no height added.
        using var logo = LoadRraMark();
        if (logo is null) return y;
        var logoWidth = System.Math.Min(FiscalRraLogoWidth, width);
        DrawLogo(logo, x, y, logoWidth);
        return y + LogoHeight(logo, logoWidth);
    }

    private void DrawQr(QRCoder.QRCodeData data, float x, float y, float size) => DrawQr(_canvas!, data, x, y, size, _qr);

    internal static void DrawQr(SKCanvas canvas, QRCoder.QRCodeData data, float x, float y, float size, SKPaint paint)
    {
        // Each module becomes a cell of size / module count; for example, 60pt over a 30-module
        // matrix gives 2pt cells. Only dark modules are filled.
        var cell = size / data.ModuleMatrix.Count;
        for (var row = 0; row < data.ModuleMatrix.Count; row++)
        for (var column = 0; column < data.ModuleMatrix[row].Length; column++)
            if (data.ModuleMatrix[row][column])
                canvas.DrawRect(x + column * cell, y + row * cell, cell, cell, paint);
    }

    /// <summary>
    /// Height from width at the bitmap's aspect ratio; for example, a 200×100 bitmap at width 48
    /// gives 24. A zero-width bitmap gives 0.
    /// </summary>
    internal static float LogoHeight(SKBitmap logo, float width) =>
        logo.Width == 0 ? 0f : width * logo.Height / logo.Width;

    /// <summary>
    /// Width from height at the aspect ratio. A zero-height bitmap gives 0.
    /// </summary>
    internal static float LogoWidth(SKBitmap logo, float height) =>
        logo.Height == 0 ? 0f : height * logo.Width / logo.Height;

    // Ink-based placement for the fiscal header's left/right marks, delegated
    // to ReceiptMarkInk.
    private static float InkWidth(SKBitmap logo, float inkHeight) =>
        ReceiptMarkInk.WidthFor(logo, inkHeight);

    /// <summary>
    /// Delegates the ink-based box to ReceiptMarkInk: the edge is the left or right anchor
    /// depending on rightAligned.
    /// </summary>
    private static SKRect InkBox(SKBitmap logo, float edge, float top, float inkHeight, bool rightAligned) =>
        ReceiptMarkInk.BoxFor(logo, edge, top, inkHeight, rightAligned);

    private void DrawLogo(SKBitmap logo, float x, float y, float width)
    {
        // Only the width is given; the height follows the aspect ratio, so the logo is never
        // distorted.
        var height = LogoHeight(logo, width);
        _canvas!.DrawBitmap(logo, new SKRect(x, y, x + width, y + height));
    }

    /// <summary>
    /// Draws the document's Code 128 barcode in the header: <c>1</c>, the
    /// occurrence timestamp <c>yyyyMMddHHmmss</c>, a dash and the document
    /// number zero-padded to eight characters. The quiet zone is trimmed so
    /// the bars fill the given width.
    /// </summary>
    private void DrawBarcode(ReceiptDocument document, float x, float y, float width, float height)
    {
        // PadLeft pads to eight characters but leaves longer numbers as they are; for example, 123
        // becomes 00000123.
        var sequence = document.Identity.DocumentNumber.PadLeft(8, '0');
        // The value is a literal 1, fourteen timestamp digits, a dash and the padded number.
        var value = $"1{document.Identity.OccurredAt:yyyyMMddHHmmss}-{sequence}";
        DrawBarcode(_canvas!, value, BarcodeFormat.CODE_128, x, y, width, height, _qr);
    }

    internal static void DrawBarcode(SKCanvas canvas, string value, BarcodeFormat format, float x, float y, float width, float height, SKPaint paint)
    {
        // Encodes at twice the point size for finer modules, with the margin hint at zero. The
        // Max(1, …) keeps both requested dimensions positive.
        var matrix = new MultiFormatWriter().encode(
            value,
            format,
            System.Math.Max(1, (int)System.Math.Ceiling(width * 2f)),
            System.Math.Max(1, (int)System.Math.Ceiling(height * 2f)),
            new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 }
        );
        // Finds the first and last columns with any dark module, so leftover quiet zone is cut
        // off. With no dark modules both are 0 and the width falls back to one column.
        var firstColumn = Enumerable.Range(0, matrix.Width).FirstOrDefault(column => HasBlackModule(matrix, column));
        var lastColumn = Enumerable.Range(0, matrix.Width).LastOrDefault(column => HasBlackModule(matrix, column));
        var contentWidth = System.Math.Max(1, lastColumn - firstColumn + 1);
        // The dark span is stretched to the full given width, so module width depends on the
        // encoded length.
        var moduleWidth = width / contentWidth;
        var moduleHeight = height / matrix.Height;
        for (var row = 0; row < matrix.Height; row++)
            for (var column = firstColumn; column <= lastColumn; column++)
                if (matrix[column, row])
                    canvas.DrawRect(
                        x + (column - firstColumn) * moduleWidth,
                        y + row * moduleHeight,
                        moduleWidth,
                        moduleHeight,
                        paint
                    );
    }

    private static bool HasBlackModule(ZXing.Common.BitMatrix matrix, int column)
    {
        // Scans the column top to bottom and stops at the first dark module.
        for (var row = 0; row < matrix.Height; row++)
            if (matrix[column, row]) return true;
        return false;
    }

    private float RowHeight(ReceiptLine? row)
    {
        // Padding rows use the minimum height.
        if (row is null) return MinimumTableRowHeight;

        var lines = 1;
        foreach (var (text, column) in RowCells(row))
            lines = System.Math.Max(lines, Wrap(text, _tableBody, ColumnWidth(Col(column)) - 6f).Count);
        // The tallest wrapped cell sets the height: lines × 10.24 + 5. A one-line row is 15.24pt,
        // above the 13.375 floor, so the floor only affects blank rows.
        return System.Math.Max(MinimumTableRowHeight, lines * LineHeight(_tableBody) + 5f);
    }

    /// <summary>
    /// The (text, column) cells that carry a row's text, used to measure the
    /// row's height.
    /// </summary>
    private IEnumerable<(string Text, ItemColumn Column)> RowCells(ReceiptLine row)
    {
        // These cells must match what DrawItemRow draws, or the measured height will not fit the
        // drawn text. The counter column is not measured.
        yield return (row.Code ?? string.Empty, ItemColumn.Code);
        // The item text includes the discount note on its own line, so discounted fiscal rows
        // measure one line taller.
        yield return (ItemText(row, _layout.UsesFiscalChrome), ItemColumn.Item);
        if (_layout.ShowsItemTaxColumn) yield return (TaxColumnText(row) ?? string.Empty, ItemColumn.Tax);
        yield return (Number(row.Quantity), ItemColumn.Quantity);
        yield return (Money(row.UnitPrice), ItemColumn.UnitPrice);
        yield return (TotalText(row), ItemColumn.Total);
    }

    /// <summary>
    /// What the tax column displays. Tourism-tax rows carry their own
    /// designation; every other row keeps its tax code.
    /// </summary>
    internal static string? TaxColumnText(ReceiptLine row) =>
        row.CarriesTourismTax()
            ? ReceiptPresentationLabels.TourismTaxDesignation(row.TaxCode)
            : row.TaxCode;

    /// <summary>
    /// The item cell's text: the name, plus the "Discount -N%" note on the
    /// fiscal copy when the line carries a discount. Carrying the note
    /// through <see cref="RowCells"/> lets the row-height measurement reserve
    /// room for it.
    /// </summary>
    internal static string ItemText(ReceiptLine row, bool fiscal)
    {
        var note = DiscountNote(row, fiscal);
        // A null name becomes empty text. With a note, the name and the note are separated by a
        // newline, which Wrap treats as a paragraph break.
        return note is null ? row.Name ?? string.Empty : $"{row.Name}\n{note}";
    }

    /// <summary>
    /// The fiscal copy's per-line discount disclosure, with up to two
    /// decimals.
    /// </summary>
    internal static string? DiscountNote(ReceiptLine row, bool fiscal) =>
        !fiscal || !row.HasDiscount
            ? null
            : $"Discount -{Percent(row.DiscountRate)}";

    /// <summary>
    /// "{gross}\n{net}" on discounted lines of the fiscal copy; otherwise
    /// the single line total.
    /// </summary>
    private string TotalText(ReceiptLine row) =>
        _layout.UsesFiscalChrome && row.HasDiscount
            ? $"{Money(row.LineTotal)}\n{Money(row.NetLineTotal)}"
            : Money(row.LineTotal);

    private void DrawIssuerLogo(SKBitmap logo, float x, float y, float maxSize)
    {
        if (logo.Width == 0 || logo.Height == 0)
            return;
        // Scales to fit inside a maxSize square keeping the aspect ratio; for example, 200×100
        // into 50 gives a ratio of 0.25 and a 50×25 image. The image is anchored at its top-left
        // corner, not centred.
        var ratio = System.Math.Min(maxSize / logo.Width, maxSize / logo.Height);
        var width = logo.Width * ratio;
        var height = logo.Height * ratio;
        _canvas!.DrawBitmap(logo, new SKRect(x, y, x + width, y + height));
    }

    // Column weights of the 537.78pt item table, owned by the layout.
    private float[] ColumnWeights => _layout.ColumnWeights;

    // Logical column → drawn column. The layouts share one table skeleton and
    // differ only in which columns they own.
    private int Col(ItemColumn column)
    {
        // The enum order is the drawn order. Without a tax column, the columns after Tax move left
        // one slot, and a counter column moves everything right one slot. For example, Total (5)
        // maps to 6 with both extra columns and to 4 with neither.
        var index = (int)column;
        if (!_layout.ShowsItemTaxColumn && index > (int)ItemColumn.Tax)
            index -= 1;
        return index + (_layout.ShowsItemCounter ? 1 : 0);
    }

    /// <summary>
    /// The number of drawn columns. FinishTableSegment draws one fewer vertical divider than this.
    /// </summary>
    private int ColumnCount => ColumnWeights.Length;

    private float ColumnX(int index)
    {
        var weightOffset = 0f;
        for (var column = 0; column < index; column++)
            weightOffset += ColumnWeights[column];
        // Adds the weights of the columns to the left; for example, weights 0.1 and 0.4 before
        // index 2 put it at 28 + 537.78 × 0.5 = 296.89.
        return Margin + ContentWidth * weightOffset;
    }

    /// <summary>
    /// The width is the column's share of the 537.78pt content width. Callers subtract 6pt of
    /// padding for the text.
    /// </summary>
    private float ColumnWidth(int index) => ContentWidth * ColumnWeights[index];

    // The standard layout's drawn weights.
    internal static IReadOnlyList<float> ColumnWeightsForTest => A4Layout.Standard.ColumnWeights;

    // The fiscal layout's drawn weights.
    internal static IReadOnlyList<float> FiscalColumnWeightsForTest => A4Layout.Fiscal.ColumnWeights;

    // The code column's text width (weight × 537.78 − 6pt padding).
    internal static float CodeColumnTextWidth() => ContentWidth * A4Layout.Standard.ColumnWeights[0] - 6f;

    // One item column's text width (weight × 537.78 − 6pt padding) for a
    // drawn index of the fiscal layout.
    internal static float FiscalColumnTextWidth(int index) => ContentWidth * A4Layout.Fiscal.ColumnWeights[index] - 6f;

    // The body type the item table draws with.
    internal static SKPaint TableBodyPaint() => Paint(8f);

    // Amounts use the layout's number of decimals.
    private string Money(decimal value) => FormatMoney(value, _layout.MoneyDecimals);

    /// <summary>
    /// Invariant grouping with a fixed number of decimals; for example, 1234.5 with 2 gives
    /// "1,234.50", and 1234.56 with 0 gives "1,235".
    /// </summary>
    internal static string FormatMoney(decimal value, int decimals) =>
        value.ToString(decimals > 0 ? $"#,##0.{new string('0', decimals)}" : "#,##0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to two decimals with trailing zeros dropped; for example, 2.50 gives "2.5" and 3 gives
    /// "3".
    /// </summary>
    private static string Number(decimal value) => value.ToString("#,##0.##", CultureInfo.InvariantCulture);
    private static string Percent(decimal value) => $"{value.ToString("#,##0.##", CultureInfo.InvariantCulture)}%";
    /// <summary>
    /// No space between code and amount, for example "RWF1,000.00" with two decimals. A blank code
    /// falls back to RWF.
    /// </summary>
    private string CurrencyPrefix(decimal value, string? currencyCode) =>
        $"{(string.IsNullOrWhiteSpace(currencyCode) ? "RWF" : currencyCode.Trim())}{Money(value)}";

    private static string DocumentType(ReceiptDocument document) =>
        ReceiptPresentationLabels.DocumentTitle(document);

    // Only the explanatory lines belong under the type; the document title,
    // REFUND, the refund reference and the training-mode marker are printed
    // elsewhere and are filtered out.
    private static string? PresentationSubHeading(ReceiptDocument document)
    {
        var subHeading = document.Presentation.SubHeading;
        if (string.IsNullOrWhiteSpace(subHeading))
            return null;

        var kindLabel = DocumentType(document);
        // Carriage returns are removed before splitting on newlines, and each remaining line is
        // trimmed before the filters compare it.
        var lines = subHeading.Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.Equals(line, kindLabel, StringComparison.OrdinalIgnoreCase))
            .Where(line => !string.Equals(line, "REFUND", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.StartsWith("REF. NORMAL RECEIPT#:", StringComparison.OrdinalIgnoreCase))
            .Where(line => !document.Identity.IsTraining
                || line.IndexOf("TRAINING MODE", StringComparison.OrdinalIgnoreCase) < 0)
            .ToList();
        // Returns null when every line was filtered out, so no sub-heading block is drawn.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    private float DrawTextTop(string text, SKPaint paint, float x, float top, float width, SKTextAlign alignment = SKTextAlign.Left) =>
        DrawTextTop(_canvas!, text, paint, x, top, width, alignment);

    /// <summary>
    /// Without a canvas the text is only measured: the same lines are counted and the same height
    /// is returned.
    /// </summary>
    internal static float DrawTextTop(SKCanvas? canvas, string text, SKPaint paint, float x, float top, float width, SKTextAlign alignment = SKTextAlign.Left)
    {
        // Blank text returns top unchanged, so optional lines take no vertical space.
        if (string.IsNullOrWhiteSpace(text))
            return top;

        // The anchor x depends on alignment: the left edge, the centre or the right edge of the
        // box. SkiaSharp then aligns each line around it.
        var drawX = alignment switch
        {
            SKTextAlign.Center => x + width / 2,
            SKTextAlign.Right => x + width,
            _ => x
        };
        var lineHeight = LineHeight(paint);
        // The first baseline is one text size below the top, so callers can place text by its top
        // edge.
        var baseline = top + paint.TextSize;
        // The paints are shared, so the alignment is set on every call rather than kept from an
        // earlier one.
        paint.TextAlign = alignment;
        var lines = Wrap(text, paint, width);
        foreach (var line in lines)
        {
            canvas?.DrawText(line, drawX, baseline, paint);
            baseline += lineHeight;
        }

        // The height is the wrapped line count × 1.28 × text size, whether or not a canvas was
        // given.
        return top + lines.Count * lineHeight;
    }

    internal static List<string> Wrap(string text, SKPaint paint, float width)
    {
        // Blank text gives one empty line, so line counts, such as the one RowHeight uses, are
        // always at least 1.
        if (string.IsNullOrWhiteSpace(text))
            return [string.Empty];

        var wrapped = new List<string>();
        // Newlines split paragraphs, and each paragraph starts on a new line. Words are split on
        // single spaces and added greedily while the measured line fits.
        foreach (var paragraph in text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n'))
        {
            var current = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = string.IsNullOrEmpty(current) ? word : $"{current} {word}";
                if (paint.MeasureText(candidate) <= width)
                {
                    current = candidate;
                    continue;
                }

                if (!string.IsNullOrEmpty(current))
                    wrapped.Add(current);

                var rest = word;
                // A word wider than the width is cut into the longest prefixes that fit, keeping
                // at least one character. The remainder starts the next line and further words can
                // join it.
                while (paint.MeasureText(rest) > width && rest.Length > 1)
                {
                    var chunkLength = rest.Length;
                    while (chunkLength > 1 && paint.MeasureText(rest[..chunkLength]) > width)
                        chunkLength--;
                    wrapped.Add(rest[..chunkLength]);
                    rest = rest[chunkLength..];
                }

                current = rest;
            }

            // The last line of each paragraph is always added, even when empty; for example,
            // "a\n\nb" gives three lines.
            wrapped.Add(current);
        }

        return wrapped;
    }

    /// <summary>
    /// Line spacing is 1.28 × the text size; for example, 8pt body text gives 10.24pt lines.
    /// </summary>
    internal static float LineHeight(SKPaint paint) => paint.TextSize * 1.28f;

    private void DrawDashedLine(float x1, float y1, float x2, float y2, SKPaint paint, float on, float off) =>
        DrawDashedLine(_canvas!, x1, y1, x2, y2, paint, on, off);

    internal static void DrawDashedLine(SKCanvas canvas, float x1, float y1, float x2, float y2, SKPaint paint, float on, float off)
    {
        // A dash effect of on/off lengths starting at phase 0. A temporary stroke paint copies the
        // given colour and width, so the shared paint is not changed.
        using var effect = SKPathEffect.CreateDash([on, off], 0);
        using var dashed = Stroke(paint.Color, paint.StrokeWidth, effect);
        canvas.DrawLine(x1, y1, x2, y2, dashed);
    }

    private void DrawDashedLine(float x1, float y, float x2, SKPaint paint, float on, float off) =>
        DrawDashedLine(x1, y, x2, y, paint, on, off);

    private void DrawDashedRect(SKRect rect, SKPaint paint, float on, float off)
    {
        // Same dash approach as DrawDashedLine, applied to a rectangle outline.
        using var effect = SKPathEffect.CreateDash([on, off], 0);
        using var dashed = Stroke(paint.Color, paint.StrokeWidth, effect);
        _canvas!.DrawRect(rect, dashed);
    }

    private void DrawSolidLine(float x1, float y1, float x2, float y2, SKPaint paint)
    {
        _canvas!.DrawLine(x1, y1, x2, y2, paint);
    }

    private void DrawSolidLine(float x1, float y, float x2, SKPaint paint) =>
        DrawSolidLine(x1, y, x2, y, paint);

    private void EndCurrentPage()
    {
        // Does nothing when no page is open, so Begin and Dispose can both call it safely.
        if (_canvas is null)
            return;

        surface.EndPage();
        _canvas = null;
    }

    public void Dispose()
    {
        // Render leaves the last page open, so Dispose closes it before releasing the paints.
        EndCurrentPage();
        _company.Dispose();
        _documentReference.Dispose();
        _documentType.Dispose();
        _sectionHeading.Dispose();
        _customerName.Dispose();
        _body.Dispose();
        _bodyBold.Dispose();
        _small.Dispose();
        _fiscalHeading.Dispose();
        _fiscal.Dispose();
        _tableHeader.Dispose();
        _tableBody.Dispose();
        _tableBodyItalic.Dispose();
        _tableBorder.Dispose();
        _tableHeaderRule.Dispose();
        _rowRule.Dispose();
        _sdcGroupRule.Dispose();
        _designation.Dispose();
        _notOfficialWarning.Dispose();
        _summaryBorder.Dispose();
        _qr.Dispose();
    }

    /// <summary>
    /// Text paints are antialiased, black unless a colour is given, and use the shared sans
    /// typeface at the requested weight.
    /// </summary>
    private static SKPaint Paint(float size, SKFontStyleWeight weight = SKFontStyleWeight.Normal, SKColor? color = null) => new()
    {
        Color = color ?? SKColors.Black,
        TextSize = size,
        IsAntialias = true,
        Typeface = ReceiptTypefaces.Sans(weight)
    };

    private static SKPaint Italic(SKPaint paint)
    {
        // Fakes italic by skewing the glyphs horizontally. The same instance is changed and
        // returned.
        paint.TextSkewX = -0.25f;
        return paint;
    }

    /// <summary>
    /// Creates the solid rule paints. DrawDashedLine and DrawDashedRect use it again with a dash
    /// effect for temporary dashed copies.
    /// </summary>
    internal static SKPaint Stroke(SKColor color, float width, SKPathEffect? pathEffect = null) => new()
    {
        Color = color,
        StrokeWidth = width,
        Style = SKPaintStyle.Stroke,
        PathEffect = pathEffect,
        IsAntialias = true
    };

    // Declaration order = drawn-column order: the row renderer derives a
    // drawn index from its logical column.
    private enum ItemColumn { Code, Item, Tax, Quantity, UnitPrice, Total }
}
