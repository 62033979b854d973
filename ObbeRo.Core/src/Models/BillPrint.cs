/*
 * Plain property holders for a bill sent to be printed: the bill with its company, customer,
 * texts, totals and payment kinds, then its items, tax lines and keyed metadata, beside a tax
 * block and the settlement enum. None of it has behaviour. Each property binds by its name, so
 * these names and the enum's order are the contract with the sender.
 */
namespace ObbeRo.Core.Models;

/// <summary>
/// A bill as POS sends it to be printed. Read with Newtonsoft's default settings, so the property
/// names below are the names on the wire, misspellings included.
/// </summary>
public class BillPrint
{
    public int ID { get; set; }
    public Guid Guid { get; set; }
    public string? PrinterName { get; set; }
    public bool OpenCashDrawer { get; set; }

    /// <summary>POS's already-built receipt document; blank on older messages.</summary>
    public string? ReceiptDocumentJson { get; set; }
    /// <summary>
    /// Nullable, so a message that leaves the version out reads as null rather than as version 0.
    /// </summary>
    public string? ReceiptTemplateId { get; set; }
    public int? ReceiptTemplateVersion { get; set; }

    public string? Date { get; set; }
    public string? PrintDate { get; set; }
    public int CopyCount { get; set; }
    public bool IsCopy { get; set; }
    public bool IsRefunded { get; set; }
    public bool InTrainingMode { get; set; }
    public bool IsComplementary { get; set; }
    public bool ShowVSDC { get; set; }
    public string? OriginalReceiptNumber { get; set; }

    public Company? Company { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerTIN { get; set; }
    public string? CustomerPhone { get; set; }
    public string? PurchaseCode { get; set; }

    public string? CurrencyCode { get; set; }
    public string? HeadingText { get; set; }
    public string? SubHeadingText { get; set; }
    public string? WarningMessage { get; set; }
    public string? Note { get; set; }
    public string? ReceiptFooterText { get; set; }
    public string? CashierName { get; set; }
    public string? WaiterName { get; set; }
    public string? PrintedByUser { get; set; }

    public double SubTotal { get; set; }
    public double Taxes { get; set; }
    public double TotalDiscount { get; set; }
    public double DiscountRate { get; set; }
    /// <summary>
    /// The spelling is the wire name: if this property were renamed it would no longer bind, and
    /// the paid amount would read as 0.
    /// </summary>
    public double AmoundPaid { get; set; }
    public double Total { get; set; }

    public List<PaymentMethodClassification>? PaymentMethodClasses { get; set; }
    /// <summary>
    /// A message that omits any of these three lists leaves it empty rather than null, because the
    /// reader keeps the initial value of a property that is missing.
    /// </summary>
    public List<BillItem> BillItems { get; set; } = new();
    public List<BillTaxLine> TaxLines { get; set; } = new();
    public List<BillMeta> MetaData { get; set; } = new();
}

public class BillItem
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public double Price { get; set; }
    public double Quantity { get; set; }
    public double LineTotal { get; set; }
    /// <summary>
    /// Starts empty rather than null, so an item sent without a tax code still gives a string.
    /// </summary>
    public string TaxTypeCode { get; set; } = string.Empty;
    public double TaxableAmount { get; set; }
    public double DiscountRate { get; set; }
    public double DiscountAmount { get; set; }
}

public class BillTaxLine
{
    public string? Code { get; set; }
    public double Rate { get; set; }
    /// <summary>
    /// These two are decimal, while the bill's own totals above are double.
    /// </summary>
    public decimal TaxableAmount { get; set; }
    public decimal TaxAmount { get; set; }
}

/// <summary>One keyed entry of a bill's metadata; the value is JSON text.</summary>
public class BillMeta
{
    public int MetaKey { get; set; }
    public string MetaValue { get; set; } = string.Empty;
}

/// <summary>The tax block filed for one document issued against a bill.</summary>
public class BillTaxMeta
{
    public string? MrcNumber { get; set; }
    public string? SdcId { get; set; }
    public long ReceiptNumber { get; set; }
    public long TotalReceiptNumber { get; set; }
    public long InvoiceNumber { get; set; }
    public string? InternalData { get; set; }
    public string? ReceiptSignature { get; set; }
    public string? ReceiptTypeCode { get; set; }
    public string? TransactionTypeCode { get; set; }
    public string? VsdcReceiptPublishDate { get; set; }
    public double TotalTaxA { get; set; }
    public double TotalTaxB { get; set; }
    public double TotalTaxC { get; set; }
    public double TotalTaxD { get; set; }
}

public class Company
{
    public string? Name { get; set; }
    public string? TIN { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
}

/// <summary>How a bill was settled: Cash first, then the order the printing code names them in.</summary>
public enum PaymentMethodClassification
{
    /// <summary>
    /// Cash is 0, the value a bill takes when the field is absent. Newtonsoft reads a number by
    /// position and a name by its text, so reordering these members would change what each number
    /// means.
    /// </summary>
    Cash,
    DigitalWallet,
    CreditSale,
    MobilePayment,
    BankTransfer,
    Card
}
