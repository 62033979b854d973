/*
 * Builds the fiscal receipt's wording, flags and totals from a ReceiptDocument, so templates only
 * print them. From runs ReceiptFiscalFormatter only when the document has a fiscal block. It takes
 * the designation, warning, refund reference and version line from ReceiptPresentationLabels. All
 * properties use private init, so instances come only from From.
 */
namespace GARNOTIA.DocumentRendering.Contracts;

/// <summary>
/// Backend-owned wording and totals for the official fiscal document family.
/// </summary>
public sealed class FiscalReceiptPresentation
{
    public string? Designation { get; private init; }
    public string? NotOfficialWarning { get; private init; }
    public string? RefundTitle { get; private init; }
    public string? RefundReference { get; private init; }
    public string? RefundApprovalNote { get; private init; }
    public string? ClientId { get; private init; }
    /// <summary>
    /// False whenever there is no fiscal block; otherwise it copies
    /// ReceiptFiscalPresentationPolicy's decision from the formatted display.
    /// </summary>
    public bool ShowVerificationQr { get; private init; }
    public bool ShowComplianceMark { get; private init; }
    public string? InternalData { get; private init; }
    public string? Signature { get; private init; }
    /// <summary>
    /// Paid plus credit, so 6000 paid and 4000 on credit settles 10000.
    /// </summary>
    public decimal SettledTotal { get; private init; }
    /// <summary>
    /// Set only when the tourism-tax block asks for the notice and no tourism-tax value is shown,
    /// so it and TourismTaxTotal never both appear.
    /// </summary>
    public string? NoTourismTaxNotice { get; private init; }
    public decimal? TourismTaxTotal { get; private init; }
    public ReceiptFiscalDisplay? Fiscal { get; private init; }

    public static FiscalReceiptPresentation From(ReceiptDocument document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));

        // Format throws when Fiscal is null, hence the guard; a null result also clears
        // ShowComplianceMark, InternalData and Signature.
        var displayedFiscal = document.Fiscal is null ? null : ReceiptFiscalFormatter.Format(document);
        bool isRefund = document.Identity.Kind == ReceiptKind.Refund;
        var tourismTax = document.TourismTax;
        // Needs at least one line whose trimmed marker equals TT ignoring case; a tax block on a
        // document without such lines shows no value.
        bool showTourismTaxValue = tourismTax is not null &&
                                   document.Lines.Any(line => line.CarriesTourismTax());
        return new FiscalReceiptPresentation
        {
            Designation = ReceiptPresentationLabels.NonOriginalDesignation(document),
            NotOfficialWarning = ReceiptPresentationLabels.RequiresNotOfficialWarning(document)
                ? ReceiptPresentationLabels.NotOfficialReceiptWarning
                : null,
            RefundTitle = isRefund ? "REFUND" : null,
            RefundReference = ReceiptPresentationLabels.RefundReference(document),
            RefundApprovalNote = isRefund ? "REFUND IS APPROVED ONLY FOR\nORIGINAL SALES RECEIPT" : null,
            ClientId = ClientIdentifier(document.Customer),

            InternalData = NullIfBlank(displayedFiscal?.InternalData),
            Signature = NullIfBlank(displayedFiscal?.Signature),
            ShowVerificationQr = displayedFiscal?.ShowVerificationQr ?? false,
            ShowComplianceMark = displayedFiscal is not null,
            SettledTotal = document.Totals.PaidTotal + document.Totals.CreditTotal,
            VersionLine = ReceiptPresentationLabels.FiscalVersionLine(document.Presentation.Footer),
            NoTourismTaxNotice = tourismTax?.ShowNoTourismTaxNotice == true && !showTourismTaxValue
                ? ReceiptPresentationLabels.NoTourismTaxNotice
                : null,
            TourismTaxTotal = showTourismTaxValue ? tourismTax!.TotalTourismTax : null,
            Fiscal = displayedFiscal
        };
    }

    /// <summary>
    /// An empty verification code groups to an empty string, which this turns into null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Tin wins over phone: Tin "  " and Phone " 123 " give "123"; both blank give null.
    /// </summary>
    private static string? ClientIdentifier(ReceiptCustomer customer)
    {
        if (!string.IsNullOrWhiteSpace(customer.Tin))
            return customer.Tin.Trim();

        return string.IsNullOrWhiteSpace(customer.Phone) ? null : customer.Phone.Trim();
    }

    /// <summary>
    /// Never null: From always sets it, falling back to a fixed line when the footer lacks the
    /// platform prefix.
    /// </summary>
    public string VersionLine { get; private init; } = string.Empty;
}
