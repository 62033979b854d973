using System.Text.Json.Serialization;

namespace GARNOTIA.DocumentRendering.Contracts;

/// <summary>
/// The complete immutable transaction snapshot used by every receipt template.
/// Templates may format amounts, but must not derive business facts themselves.
/// </summary>
public sealed class ReceiptDocument
{
    public const int CurrentSchemaVersion = 1;
    public const int TourismTaxSchemaVersion = 2;

    /// <summary>
    /// Defaults to 1 even when a tourism tax block is set; nothing here raises it to
    /// TourismTaxSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public ReceiptTemplateReference Template { get; set; } = ReceiptTemplateReference.ThermalV1;
    public ReceiptIdentity Identity { get; set; } = new();
    public ReceiptIssuer Issuer { get; set; } = new();
    public ReceiptCustomer Customer { get; set; } = new();
    public ReceiptPresentation Presentation { get; set; } = new();
    public ReceiptTotals Totals { get; set; } = new();
    public List<ReceiptLine> Lines { get; set; } = [];
    public List<ReceiptTaxLine> Taxes { get; set; } = [];
    public ReceiptFiscalInformation? Fiscal { get; set; }

    /// <summary>Convention-based serializer hook; null keeps the legacy JSON shape.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReceiptTourismTax? TourismTax { get; set; }

    /// <summary>
    /// Kept alongside the WhenWritingNull attribute so serializers that use either convention leave
    /// the property out when it is null.
    /// </summary>
    public bool ShouldSerializeTourismTax() => TourismTax is not null;
}

/// <summary>
/// Optional flat per-guest tourism tax disclosure. Null means not requested.
/// </summary>
public sealed class ReceiptTourismTax
{
    /// <summary>
    /// Registered is not read by any presentation logic shown here.
    /// </summary>
    public bool Registered { get; set; }
    public decimal TotalTourismTax { get; set; }
    public bool ShowNoTourismTaxNotice { get; set; }
}
