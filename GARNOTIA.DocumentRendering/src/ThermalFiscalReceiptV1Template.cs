/*
 * Draws the fiscal 80mm receipt in two passes over the same Draw method. Render first runs Draw
 * with paint false on a ReceiptCanvas that has no backing canvas, so only the height is measured;
 * it then opens a PDF page of that height and runs Draw again with paint true. The raster renderer
 * calls the same Draw with a pixel-scaled canvas. Draw takes what to print from
 * FiscalReceiptPresentation.From and lays out the sections in a fixed order, from the header down
 * to the version line. The two passes must take identical steps, or the measured height will not
 * match the painted content.
 */
using System.Globalization;
using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// The Fiscal thermal companion. It consumes the same self-contained contract as the
/// ordinary POS receipt, but names fiscal-specific presentation data explicitly and
/// owns all SDC wording and tax designations.
/// </summary>
public sealed class ThermalFiscalReceiptV1Template : IReceiptTemplate, IRendersTourismTax
{
    public string Id => "thermal-fiscal-v1";
    public int Version => 1;
    public ReceiptTemplateClass TemplateClass => ReceiptTemplateClass.Thermal;
    public float? PreferredPageWidthPoints => ThermalPageWidths.PrintablePoints;

    public void Render(ReceiptDocument document, SKDocument pdf, ReceiptRenderOptions options)
    {
        using (var measure = new ReceiptCanvas(canvas: null, options: options, monochrome: false))
        {
            // The measuring pass returns the content bottom, and Max keeps an empty or very short
            // receipt at a page height of at least 72 points.
            var pageHeight = Math.Max(Draw(document, measure, paint: false), 72);
            var page = pdf.BeginPage(options.PageWidth, pageHeight);
            // The page is filled white before the painting pass draws on it.
            page.Clear(SKColors.White);
            using var receiptCanvas = new ReceiptCanvas(page, options, monochrome: false);
            Draw(document, receiptCanvas, paint: true);
            pdf.EndPage();
        }
    }

    /// <summary>
    /// The same walk serves for measuring (paint false) and for painting (paint true), so every
    /// branch below must depend only on the document and never on paint, or the two passes would
    /// produce different heights.
    /// </summary>
    internal static float Draw(ReceiptDocument receipt, ReceiptCanvas page, bool paint)
    {
        // One derivation decides what this template prints.
        var presentation = FiscalReceiptPresentation.From(receipt);
        var fiscal = presentation.Fiscal;
        var designation = presentation.Designation;
        page.SpecFiscalHeader(receipt.Issuer, presentation.ShowComplianceMark, paint);
        // The designation is printed here under the header and a second time after the item count.
        if (designation is not null)
        {
            page.Space(3);
            page.SpecIdentifyingText(designation, paint);
        }

        if (presentation.NoTourismTaxNotice is not null)
        {
            page.Space(3);
            page.Center(presentation.NoTourismTaxNotice, ReceiptFont.Heading, paint);
        }
        page.SpecRule(paint);

        if (presentation.RefundTitle is not null)
        {
            page.Center(presentation.RefundTitle, ReceiptFont.Heading, paint);
            // Value turns a missing or blank reference into "N/A".
            page.SpecPair("REF. NORMAL RECEIPT#:", Value(presentation.RefundReference), paint);
            page.SpecRule(paint);
            page.Center(presentation.RefundApprovalNote, ReceiptFont.Normal, paint);
            page.SpecRule(paint);
        }
        else if (!string.IsNullOrWhiteSpace(receipt.Presentation.Heading)
            && !string.Equals(receipt.Presentation.Heading.Trim(), designation,
                StringComparison.OrdinalIgnoreCase))
        {
            // The designation is already printed above as identifying text; repeating it
            // in the generic heading slot would print the same wording twice.
            page.Center(receipt.Presentation.Heading.Trim(), ReceiptFont.Normal, paint);
        }

        // The recipient is identified before the lines.
        foreach (var customerLine in ReceiptPresentationLabels.FiscalCustomerLines(receipt.Customer))
        {
            page.Center(customerLine, ReceiptFont.Normal, paint);
        }

        page.SpecRule(paint);
        // The choice is made once for the whole receipt: a single tourism-tax line switches every
        // row to the slot layout.
        var labelSlot = receipt.Lines.Any(line => line.CarriesTourismTax());
        // When any line carries tourism tax, the designations move into their own slot
        // column; without such a line the slot is omitted.
        var slotRows = receipt.Lines.Select(line => (
            Money(line.UnitPrice), Number(line.Quantity),
            // With a slot the designation has its own column, so the total cell carries
            // no designation of its own.
            labelSlot ? Money(line.LineTotal) : TotalCell(line),
            labelSlot ? TaxDesignation(line.TaxCode, line.CarriesTourismTax()) : null)).ToList();
        // With a slot, the measured labels are the fixed SlotLabels plus each row's own
        // designation, so the column is sized for any designation that could appear, not just the
        // ones on this receipt.
        var slotColumns = page.MeasureItemColumns(
            slotRows.Select(cell => (cell.Item1, cell.Item2, cell.Item3)),
            labelSlot ? SlotLabels.Concat(slotRows.Select(cell => cell.Item4)) : null);
        for (var index = 0; index < receipt.Lines.Count; index++)
        {
            var line = receipt.Lines[index];
            // slotRows was built from receipt.Lines in the same order, so the index pairs each
            // line with its own formatted cells.
            var (unitPrice, quantity, total, slotDesignation) = slotRows[index];
            // A discount rate of 12.5 prints as "discount -12.5%" next to the net line total;
            // lines without a discount pass null for both.
            page.SpecItem(line.Name, unitPrice, quantity, total,
                slotDesignation,
                line.HasDiscount ? "discount -" + Percent(line.DiscountRate) + "%" : null,
                line.HasDiscount ? Money(line.NetLineTotal) : null,
                slotColumns, paint);
        }

        page.SpecRule(paint);
        // The document's own warning takes precedence over the presentation's NotOfficialWarning;
        // when both are blank, no warning block is printed.
        var warning = string.IsNullOrWhiteSpace(receipt.Presentation.Warning)
            ? presentation.NotOfficialWarning
            : receipt.Presentation.Warning.Trim();
        if (!string.IsNullOrWhiteSpace(warning))
        {
            page.SpecIdentifyingText(warning, paint);
            page.SpecRule(paint);
        }
        page.SpecPair("TOTAL", Money(receipt.Totals.GrandTotal), paint, true);
        foreach (var tax in receipt.Taxes)
        {
            // A null code becomes empty. With code "B" and rate 20 the label is "TOTAL B-20.00%",
            // and with code "a" and rate 0 it is "TOTAL A-EX".
            var taxCode = (tax.Code ?? string.Empty).Trim().ToUpperInvariant();
            page.SpecPair(TaxableTotalLabel(taxCode, tax.Rate), Money(tax.TaxableAmount), paint);
        }

        // Only taxes with a positive rate get a per-code tax line, so a zero-rate code shows only
        // its taxable amount.
        foreach (var tax in receipt.Taxes.Where(tax => tax.Rate > 0m))
        {
            page.SpecPair("TOTAL TAX " + (tax.Code ?? string.Empty).Trim().ToUpperInvariant(),
                Money(tax.TaxAmount), paint);
        }
        if (presentation.TourismTaxTotal is { } tourismTotal)
        {
            page.SpecPair("TOTAL TT", Money(tourismTotal), paint);
        }
        page.SpecPair("TOTAL TAX", Money(receipt.Totals.TaxTotal), paint);
        page.SpecRule(paint);
        if (!string.IsNullOrWhiteSpace(receipt.Presentation.PaymentMethods))
        {
            // A value such as "cash|card" prints as "CASH / CARD", paired with the settled total
            // rather than the grand total.
            page.SpecPair(receipt.Presentation.PaymentMethods.Replace(
                    "|", " / ", StringComparison.Ordinal).ToUpperInvariant(),
                Money(presentation.SettledTotal), paint);
        }
        // This counts receipt lines, not summed quantities.
        page.SpecPair("ITEMS NUMBER", receipt.Lines.Count.ToString(CultureInfo.InvariantCulture), paint);
        page.SpecRule(paint);
        if (designation is not null)
        {
            page.SpecIdentifyingText(designation, paint);
            page.SpecRule(paint);
        }

        // The SDC block is printed only for fiscal receipts. Its second group of fields takes the
        // receipt number, date and time from the Cis fields.
        if (fiscal is not null)
        {
            page.Center("SDC INFORMATION", ReceiptFont.Heading, paint);
            page.Space(4);
            page.SpecPair("Date: " + fiscal.Date, "Time: " + fiscal.Time, paint);
            page.SpecPair("SDC ID:", fiscal.SdcId, paint);
            page.SpecPair("RECEIPT NUMBER:", fiscal.ReceiptNumber, paint);
            page.Space(4);
            // Internal data and signature are printed only when the presentation provides them.
            if (presentation.InternalData is not null)
            {
                page.SpecStacked("Internal Data:", presentation.InternalData, paint);
            }
            if (presentation.Signature is not null)
            {
                page.SpecStacked("Receipt Signature:", presentation.Signature, paint);
            }
            page.Space(6);
            if (presentation.ShowVerificationQr)
            {
                // The QR code is drawn only when the presentation asks for it.
                page.DrawFiscalQr(fiscal, paint);
            }

            page.SpecRule(paint);
            page.SpecPair("RECEIPT NUMBER:", fiscal.CisReceiptNumber, paint);
            page.SpecPair("DATE: " + fiscal.CisDate, "TIME: " + fiscal.CisTime, paint);
            page.SpecPair("MRC:", fiscal.MrcNumber, paint);
            page.SpecRule(paint);
        }

        if (!string.IsNullOrWhiteSpace(receipt.Presentation.Note))
        {
            page.Center(receipt.Presentation.Note.Trim(), ReceiptFont.Normal, paint);
        }

        page.Space(9);
        // The version line is always the last thing printed, so Bottom below marks the full
        // content height.
        page.Center(presentation.VersionLine, ReceiptFont.Normal, paint);
        return page.Bottom;
    }

    /// <summary>
    /// A blank or null value gives "N/A"; anything else is returned trimmed.
    /// </summary>
    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
    /// <summary>
    /// Invariant culture keeps the separators fixed whatever the machine's culture is, e.g. 1234.5
    /// gives "1,234.50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Shows at least two and at most four decimals: 2 gives "2.00" and 1.125 gives "1.125".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.00##", CultureInfo.InvariantCulture);
    private static string Rate(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Drops trailing zeros: 10 gives "10" and 12.5 gives "12.5".
    /// </summary>
    private static string Percent(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>Code A prints as the exempt designation A-EX; any other code prints
    /// trimmed and upper-cased.</summary>
    internal static string TaxDesignation(string? taxCode)
    {
        // A null code becomes empty, so it prints as an empty designation rather than throwing.
        var code = (taxCode ?? string.Empty).Trim().ToUpperInvariant();
        return code == "A" ? "A-EX" : code;
    }
    internal static string TaxDesignation(string? taxCode, bool tourismTax)
        => tourismTax ? ReceiptPresentationLabels.TourismTaxDesignation(taxCode) : TaxDesignation(taxCode);
    /// <summary>
    /// The designation is appended with no separator, which is why the slot layout passes Money
    /// alone.
    /// </summary>
    internal static string TotalCell(ReceiptLine line) => Money(line.LineTotal) + TaxDesignation(line.TaxCode);

    /// <summary>Every designation the slot column can hold: codes A to D, each plain and
    /// with the tourism-tax mark.</summary>
    internal static readonly string[] SlotLabels =
        new[] { "A", "B", "C", "D" }.SelectMany(code =>
            new[] { TaxDesignation(code), TaxDesignation(code, tourismTax: true) }).ToArray();

    /// <summary>A taxed rate labels its taxable total with the code and the rate; a zero
    /// rate uses the plain designation.</summary>
    internal static string TaxableTotalLabel(string code, decimal rate)
        => rate > 0m ? $"TOTAL {code}-{Rate(rate)}%" : "TOTAL " + TaxDesignation(code);
}
