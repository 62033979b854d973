using System.Text.Json.Serialization;

namespace GARNOTIA.DocumentRendering.Contracts;

public sealed class ReceiptTemplateReference
{
    /// <summary>
    /// These defaults match ThermalV1. Each static accessor returns a fresh instance, so changing
    /// one document's template never alters the shared presets.
    /// </summary>
    public string Id { get; set; } = "thermal-v1";
    public int Version { get; set; } = 1;

    public static ReceiptTemplateReference ThermalV1 => new() { Id = "thermal-v1", Version = 1 };
    public static ReceiptTemplateReference A4V1 => new() { Id = "a4-v1", Version = 1 };
    public static ReceiptTemplateReference A4FiscalV1 => new() { Id = "a4-fiscal-v1", Version = 1 };
    public static ReceiptTemplateReference ThermalFiscalV1 => new() { Id = "thermal-fiscal-v1", Version = 1 };
}

public sealed class ReceiptIdentity
{
    public Guid DocumentGuid { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public ReceiptKind Kind { get; set; }
    public DateTimeOffset OccurredAt { get; set; }

    /// <summary>Print/render time; changes on every reprint while OccurredAt does not.</summary>
    public DateTimeOffset RenderedAt { get; set; }
    /// <summary>
    /// IsCopy drives the copy labels and warning; CopyNumber is not consulted here.
    /// </summary>
    public int CopyNumber { get; set; }
    public bool IsCopy { get; set; }
    public bool IsTraining { get; set; }
}

public sealed class ReceiptIssuer
{
    public string Name { get; set; } = string.Empty;
    public string Tin { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public byte[]? Logo { get; set; }
}

public sealed class ReceiptCustomer
{
    public string Name { get; set; } = string.Empty;
    public string Tin { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}

public sealed class ReceiptPresentation
{
    public string? Heading { get; set; }
    public string? SubHeading { get; set; }
    public string? Warning { get; set; }
    public string? Note { get; set; }
    public string? Footer { get; set; }
    public string? CashierName { get; set; }
    public string? WaiterName { get; set; }
    public string? PrintedBy { get; set; }
    public string? PaymentMethods { get; set; }
    public string? PurchaseCode { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
}

public sealed class ReceiptLine
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal LineTotal { get; set; }
    public string? TaxCode { get; set; }

    /// <summary>Optional VFD tourism-tax marker. Current wire value: TT. Null for non-TT lines.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TourismTaxCategory { get; set; }

    public bool ShouldSerializeTourismTaxCategory() => TourismTaxCategory is not null;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " tt " counts as a TT line; a null category
    /// never matches.
    /// </summary>
    public bool CarriesTourismTax() =>
        string.Equals(TourismTaxCategory?.Trim(), ReceiptTourismTaxCategory.Code, StringComparison.OrdinalIgnoreCase);

    public List<string>? SideDishes { get; set; }
    public string? KitchenNote { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// True when the line carries a discount rate *and* a discount amount. Existing templates
    /// gate their per-line breakdown on this; only the presence of both, never just one, prints.
    /// </summary>
    public bool HasDiscount => DiscountRate != 0m && DiscountAmount != 0m;

    /// <summary>
    /// The line's actual net: gross <see cref="LineTotal"/> less any <see cref="DiscountAmount"/>
    /// applied on it. Its presence does not by itself change the gross the line prints at.
    /// </summary>
    public decimal NetLineTotal => LineTotal - DiscountAmount;
}

public sealed class ReceiptTaxLine
{
    public string Code { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal TaxAmount { get; set; }
}

public sealed class ReceiptTotals
{
    public decimal SubTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal DiscountTotal { get; set; }

    /// <summary>Percentage rate for the order-level discount (0 when none).</summary>
    public decimal DiscountRate { get; set; }

    /// <summary>
    /// PaidTotal and CreditTotal are summed into the fiscal settled total.
    /// </summary>
    public decimal PaidTotal { get; set; }
    public decimal CreditTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public bool IsComplementary { get; set; }
}

public sealed class ReceiptFiscalInformation
{
    public string MrcNumber { get; set; } = string.Empty;
    public string SdcId { get; set; } = string.Empty;

    /// <summary>
    /// Official RRA invoice/credit-note number, used by refund templates. For ordinary sales,
    /// SDC reports an internal receipt number and the official number is printed in <see cref="InvoiceNumber"/>.
    /// </summary>
    public string ReceiptNumber { get; set; } = string.Empty;
    /// <summary>
    /// When blank, the formatter derives the SDC number from the first '/' segment of
    /// ReceiptNumber.
    /// </summary>
    public string SdcReceiptNumber { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public string InternalData { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string ReceiptTypeCode { get; set; } = string.Empty;
    public string TransactionTypeCode { get; set; } = string.Empty;
    public DateTimeOffset PublishedAt { get; set; }

    /// <summary>
    /// Successful-mandatory-submission time captured *before* document assembly, or null when
    /// unavailable. It is NOT the printed submission date/time, which stays <see cref="PublishedAt"/>;
    /// it feeds only the CIS date/time rows, which fall back to <see cref="PublishedAt"/> when it is null.
    /// </summary>
    public DateTimeOffset? ConfirmedAt { get; set; }

    /// <summary>For refunds, the original fiscal invoice being referenced by this credit note.</summary>
    public string? OriginalReceiptNumber { get; set; }
}

public static class ReceiptFiscalFormatter
{
    public static ReceiptFiscalDisplay Format(ReceiptDocument document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        var fiscal = document.Fiscal ?? throw new InvalidOperationException("A fiscal display requires fiscal receipt information.");
        var receiptNumber = Value(fiscal.ReceiptNumber);
        var transactionTypeCode = Value(fiscal.TransactionTypeCode);
        var receiptTypeCode = Value(fiscal.ReceiptTypeCode);
        var ebmNumberSuffix = transactionTypeCode + receiptTypeCode;
        // Training documents swap a leading 'N' transaction code for 'T', e.g. "N"+"S" becomes
        // "TS". A single-character suffix is left unchanged.
        if (document.Identity.IsTraining && ebmNumberSuffix.Length > 1 && ebmNumberSuffix[0] == 'N')
            ebmNumberSuffix = "T" + ebmNumberSuffix[1..];
        var internalData = Value(fiscal.InternalData);
        var signature = Value(fiscal.Signature);

        // Internal response receipt number is formatted as "internal/byDate/opsNo" and the
        // official invoice number may carry the same suffix. The official SDC number printed in
        // the dedicated SDC row is the first segment only.
        var sdcReceiptNumber = string.IsNullOrWhiteSpace(fiscal.SdcReceiptNumber)
            ? (receiptNumber.Split('/').FirstOrDefault()?.Trim() ?? string.Empty)
            : fiscal.SdcReceiptNumber.Trim();

        // The labelled Date/Time rows record the submission/document instant. The CIS rows, by
        // contrast, record the response's ConfirmationDate, and the two may deliberately
        // differ. ConfirmedAt is null for contract surfaces that predate the ordering capture, where
        // the CIS pair necessarily coincide with the submission instant held in PublishedAt.
        var cisConfirmedAt = fiscal.ConfirmedAt ?? fiscal.PublishedAt;

        // Dates use the invariant culture so the digits and separators are the same on every host
        // locale.
        return new ReceiptFiscalDisplay
        {
            Date = fiscal.PublishedAt.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            Time = fiscal.PublishedAt.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            InvoiceNumber = Value(fiscal.InvoiceNumber),
            // The receipt-level correlation number: the official RRA invoice number when one was
            // issued, which takes precedence over the internal document number, which stays the
            // fallback. Computed once here so every fiscal format consumes one fact rather than
            // repeats a ternary at its call site.
            CisReceiptNumber = string.IsNullOrWhiteSpace(fiscal.InvoiceNumber)
                ? document.Identity.DocumentNumber
                : fiscal.InvoiceNumber.Trim(),
            CisDate = cisConfirmedAt.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            CisTime = cisConfirmedAt.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            ReceiptNumber = string.Join(" ", new[] { receiptNumber, ebmNumberSuffix }.Where(value => !string.IsNullOrWhiteSpace(value))),
            SdcId = Value(fiscal.SdcId),
            SdcReceiptNumber = sdcReceiptNumber,
            MrcNumber = Value(fiscal.MrcNumber),
            OriginalReceiptNumber = Value(fiscal.OriginalReceiptNumber),
            InternalData = GroupVerificationCode(internalData),
            Signature = GroupVerificationCode(signature),
            QrPayload = FormattableString.Invariant($"{fiscal.PublishedAt:ddMMyyyy}#{fiscal.PublishedAt:HHmmss}#{Value(fiscal.SdcId)}#{receiptNumber}{ebmNumberSuffix}#{internalData}#{signature}"),
            ShowVerificationQr = ReceiptFiscalPresentationPolicy.ShouldRenderQrCode(document)
        };
    }

    /// <summary>
    /// Splits into dash-joined groups of four, with a shorter final group: "ABCDEFGHIJ" becomes
    /// "ABCD-EFGH-IJ". An empty input gives an empty string.
    /// </summary>
    private static string GroupVerificationCode(string value) =>
        string.Join("-", Enumerable
            .Range(0, (value.Length + 3) / 4)
            .Select(index => value.Substring(index * 4, Math.Min(4, value.Length - (index * 4)))));

    /// <summary>
    /// Treats null and whitespace-only as empty, so formatted fields are never null.
    /// </summary>
    private static string Value(string? value) => value?.Trim() ?? string.Empty;
}

public sealed class ReceiptFiscalDisplay
{
    /// <summary>Presentation bypass only; <see cref="QrPayload"/> is unchanged.</summary>
    public bool ShowVerificationQr { get; init; }

    public string Date { get; init; } = string.Empty;
    public string Time { get; init; } = string.Empty;
    public string InvoiceNumber { get; init; } = string.Empty;

    /// <summary>
    /// The one correlation number on the fiscal receipt face, identical across both formats and
    /// tree-independent. It prefers the official RRA invoice number, falling back to the internal
    /// document number, and is pre-computed here so it shares
    /// <see cref="InvoiceNumber"/>'s whitespace treatment rather than reintroducing a drift surface.
    /// </summary>
    public string CisReceiptNumber { get; init; } = string.Empty;

    /// <summary>
    /// Receipt-detail tuple recorded by the SDC response, deliberately distinct from the
    /// submission Date/Time rows above. The two may differ: the confirmed sale flow
    /// prints its own response ConfirmationDate rather than its submission stamp. On the receipt
    /// face both appear at once, as separate labelled rows, so a second read-back can reconcile to
    /// either the submission time or the SDC response time.
    /// </summary>
    public string CisDate { get; init; } = string.Empty;

    public string CisTime { get; init; } = string.Empty;
    public string ReceiptNumber { get; init; } = string.Empty;
    public string SdcId { get; init; } = string.Empty;
    public string SdcReceiptNumber { get; init; } = string.Empty;
    public string MrcNumber { get; init; } = string.Empty;
    public string OriginalReceiptNumber { get; init; } = string.Empty;
    public string InternalData { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
    public string QrPayload { get; init; } = string.Empty;
}

/// <summary>
/// Backend-owned decision (transaction-type/document policy)
/// for whether a rendering surface should draw the fiscal verification QR. Render surfaces and the
/// print-side SVG generator must consult this single predicate rather than each reimplementing it,
/// so the gating cannot drift between surfaces. Presentation-only: the signed QR payload itself is
/// built by <see cref="ReceiptFiscalFormatter"/> and is never altered here.
/// </summary>
public static class ReceiptFiscalPresentationPolicy
{
    /// <summary>
    /// A live fiscal sale or credit note carries a real verification QR; training, proforma, and
    /// any non-live, unverified, or not-renderable fiscal document succeeds textually with no QR
    /// image and still prints its internal-data/signature fallback. False when there is no fiscal
    /// block at all (plain non-fiscal receipts).
    /// </summary>
    public static bool ShouldRenderQrCode(ReceiptDocument document)
    {
        var fiscal = document.Fiscal;
        // Flag checks come first, so a training or proforma document never gets a QR whatever its
        // codes.
        if (fiscal is null || document.Identity.IsTraining || document.Identity.Kind == ReceiptKind.Proforma)
            return false;

        // TransactionTypeCode is "T" (training) or "P" (proforma) on documents that only reach here
        // through a caller that did not force the Kind/IsTraining flags above. Never QR those.
        var transaction = fiscal.TransactionTypeCode?.Trim();
        // Also checks the transaction code itself, catching training or proforma documents whose
        // flags were not set.
        if (string.Equals(transaction, "T", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(transaction, "P", StringComparison.OrdinalIgnoreCase))
            return false;

        // A QR with a missing verification code is a permanently failing artifact, not optional
        // presentation; never draw one. The textual fallback the caller prints is unaffected.
        return !string.IsNullOrWhiteSpace(fiscal.InternalData) && !string.IsNullOrWhiteSpace(fiscal.Signature);
    }
}

/// <summary>
/// Deterministic display wording calculated once from ReceiptDocument facts.
/// Keeping this here prevents each format from inferring different business meaning.
/// </summary>
public static class ReceiptPresentationLabels
{
    public const string NotOfficialReceiptWarning = "THIS IS NOT AN OFFICIAL RECEIPT";
    public const string NoTourismTaxNotice = "This is the official tax invoice\nwith no tourism tax";

    /// <summary>Canonical base-code + override-code transport, for example standard+TT -> B&TT.</summary>
    public static string TourismTaxDesignation(string vatCode) =>
        (vatCode ?? string.Empty).Trim().ToUpperInvariant() + "&" + ReceiptTourismTaxCategory.Code;

    public static string DocumentTitle(ReceiptDocument document)
    {
        if (document.Identity.IsTraining)
            return "TRAINING RECEIPT";

        // Training overrides every kind. The guard binds to the whole or-pattern, so Sale and
        // CreditSale read "TAX INVOICE" only with a fiscal block and fall to "RECEIPT" without
        // one.
        return document.Identity.Kind switch
        {
            ReceiptKind.Refund => "REFUND",
            ReceiptKind.Proforma => "PROFORMA",
            ReceiptKind.Sale or ReceiptKind.CreditSale when document.Fiscal is not null => "TAX INVOICE",
            _ => "RECEIPT"
        };
    }

    public static string? NonOriginalDesignation(ReceiptDocument document)
    {
        bool isProforma = document.Identity.Kind == ReceiptKind.Proforma;
        bool isTraining = document.Identity.IsTraining;
        var labels = new List<string>(2);
        // A proforma or training document is never labelled COPY, even when IsCopy is set;
        // training comes before proforma when both apply.
        if (document.Identity.IsCopy && !isProforma && !isTraining) labels.Add("COPY");
        if (isTraining) labels.Add("TRAINING MODE");
        if (isProforma) labels.Add("PROFORMA");
        return labels.Count == 0 ? null : string.Join(" ", labels);
    }

    public static string FiscalVersionLine(string? footer)
    {
        var platformVersion = PlatformVersion(footer);
        return string.IsNullOrWhiteSpace(platformVersion)
            ? "GARNOTIA POWERED RRA VSDC EBM 2.1"
            : $"GARNOTIA {platformVersion} POWERED RRA VSDC EBM 2.1";
    }

    public static string? PlatformVersion(string? footer)
    {
        if (string.IsNullOrWhiteSpace(footer) ||
            !footer.Trim().StartsWith("POWERED BY GARNOTIA POS ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var value = footer.Trim()["POWERED BY GARNOTIA POS ".Length..];
        var websiteIndex = value.IndexOf(" WWW.GARNOTIA.RW", StringComparison.OrdinalIgnoreCase);
        return (websiteIndex >= 0 ? value[..websiteIndex] : value).Trim();
    }

    public static bool RequiresNotOfficialWarning(ReceiptDocument document) =>
        RequiresNotOfficialWarning(document.Identity.Kind, document.Identity.IsCopy, document.Identity.IsTraining);

    /// <summary>
    /// This matches the cases NonOriginalDesignation labels, so every labelled document also
    /// carries the warning.
    /// </summary>
    public static bool RequiresNotOfficialWarning(ReceiptKind kind, bool isCopy, bool isTraining) =>
        isCopy || isTraining || kind == ReceiptKind.Proforma;

    public static string? CompactWarning(string? warning) =>
        string.IsNullOrWhiteSpace(warning) ? null : $"# {warning.Trim()} #";

    /// <summary>
    /// Address, "TIN: x" and phone each go on their own line in that order, and blank entries are
    /// dropped entirely.
    /// </summary>
    public static string IssuerDetailLines(string? address, string? tin, string? phone) =>
        string.Join("\n", new[] { address?.Trim(), string.IsNullOrWhiteSpace(tin) ? null : $"TIN: {tin!.Trim()}", phone?.Trim() }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Ordered masthead of the fiscal page's issuer column: the issuer name on its own strong,
    /// larger line, its address, then one combined telephone and TIN line. This is the same source
    /// and the same ordering the fiscal footer column prints, so a Z font enlargement moves no line.
    /// </summary>
    public static IReadOnlyList<ReceiptHeadingLine> FiscalPageIssuerColumn(ReceiptIssuer issuer)
    {
        var lines = new List<ReceiptHeadingLine>();
        if (!string.IsNullOrWhiteSpace(issuer.Name))
            lines.Add(new ReceiptHeadingLine(issuer.Name.Trim(), Emphasised: true));
        if (!string.IsNullOrWhiteSpace(issuer.Address))
            lines.Add(new ReceiptHeadingLine(issuer.Address.Trim()));
        // Telephone and TIN share one line split by two spaces; the line is omitted when both are
        // blank.
        var telephoneAndTin = string.Join("  ", new[] { Labelled("TEL:", issuer.Phone), Labelled("TIN:", issuer.Tin) }
            .Where(value => value is not null));
        if (telephoneAndTin.Length > 0)
            lines.Add(new ReceiptHeadingLine(telephoneAndTin));
        return lines;
    }

    /// <summary>The issuer masthead entry with its label, or null when no value is recorded.</summary>
    private static string? Labelled(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : $"{label} {value!.Trim()}";

    /// <summary>
    /// The customer line always prints, with "N/A" for a blank name; phone, TIN and purchase code
    /// lines appear only when present.
    /// </summary>
    public static string HeaderLeftColumn(string documentNumber, string? customerName, string? customerPhone, string? customerTin, string? purchaseCode)
    {
        var lines = new List<string>
        {
            $"BILL # {documentNumber}",
            "----------------",
            $"[CUST.] : {(string.IsNullOrWhiteSpace(customerName) ? "N/A" : customerName.Trim())}"
        };
        if (!string.IsNullOrWhiteSpace(customerPhone)) lines.Add($"[TEL] : {customerPhone.Trim()}");
        if (!string.IsNullOrWhiteSpace(customerTin)) lines.Add($"[TIN] : {customerTin.Trim()}");
        if (!string.IsNullOrWhiteSpace(purchaseCode)) lines.Add($"[P.CODE] : {purchaseCode.Trim()}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Customer block of the official tax-invoice footer: the customer's tax number, name, and
    /// telephone each on their own line, in that order, with the label always printed and an
    /// absent value left blank rather than omitted. Identical
    /// for both fiscal formats.
    /// </summary>
    public static IReadOnlyList<string> FiscalCustomerLines(ReceiptCustomer customer) =>
        new[]
        {
            $"Client TIN: {customer.Tin?.Trim()}".TrimEnd(),
            $"Client Name: {customer.Name?.Trim()}".TrimEnd(),
            $"Client Phone: {customer.Phone?.Trim()}".TrimEnd()
        };

    /// <summary>
    /// Order-level discount disclosure line: a leading minus sign whenever the amount is non-zero,
    /// the amount to two-decimal precision (thousands-grouped, trailing zeros dropped by the
    /// platform's amount format), and the rate with its trailing percent sign, all inside the
    /// printed parentheses: "Disc.: -2,300(2%)". Zero amounts print without a sign.
    /// </summary>
    public static string DiscountBreakdownLine(decimal amount, decimal rate)
    {
        // The amount's sign is dropped and a minus is forced, so -2300 and 2300 both print
        // "-2,300". The rate's sign is dropped too.
        var magnitude = Math.Abs(amount);
        var sign = magnitude == 0m ? string.Empty : "-";
        return $"Disc.: {sign}{Amount(magnitude)}({Amount(Math.Abs(rate))}%)";
    }

    /// <summary>
    /// Example: 2300.50 gives "2,300.5" and 2 gives "2".
    /// </summary>
    private static string Amount(decimal value) =>
        value.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null unless the document is a refund with a non-blank original receipt number in its fiscal
    /// block.
    /// </summary>
    public static string? RefundReference(ReceiptDocument document) =>
        document.Identity.Kind == ReceiptKind.Refund && !string.IsNullOrWhiteSpace(document.Fiscal?.OriginalReceiptNumber)
            ? document.Fiscal!.OriginalReceiptNumber!.Trim()
            : null;
}

public readonly record struct ReceiptHeadingLine(string Text, bool Emphasised = false);

public enum ReceiptTemplateClass
{
    Thermal80Mm = 1,
    FullPage = 2,
    KitchenTicket = 3,
    // Other names for the same two forms.
    Thermal = Thermal80Mm,
    ThermalReceipt = Thermal80Mm,
    FiscalReceipt = Thermal80Mm,
    A4 = FullPage,
    A4Receipt = FullPage
}

public static class ReceiptTourismTaxCategory
{
    public const string Code = "TT";
}

public enum ReceiptKind
{
    Sale,
    Refund,
    Proforma,
    CreditSale,
    // The legacy bill's names: an all-credit bill is an invoice, any other sale a tax invoice.
    Invoice = CreditSale,
    TaxInvoice = Sale
}
