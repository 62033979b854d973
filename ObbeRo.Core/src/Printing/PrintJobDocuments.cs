using System.Globalization;
using Newtonsoft.Json;
using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;

namespace ObbeRo.Core.Printing;

/// <summary>
/// The translation from POS print jobs to receipt documents.
///
/// It has no dependency on the window, the database, or the network.
///
/// A bill arrives in two ways, and both are validated before they are printed:
/// <list type="bullet">
/// <item>a request carrying POS's already-built <see cref="BillPrint.ReceiptDocumentJson"/>;</item>
/// <item>an older message, which carries the 80 millimetre thermal model and no document.</item>
/// </list>
/// </summary>
public static class PrintJobDocuments
{
    /// <summary>
    /// The meta key under which POS writes the bill's tax block. It holds one object per document issued
    /// against this bill, so a refund's object must never be confused with its original.
    /// </summary>
    private const int FiscalMetaKey = 1;

    /// <summary>
    /// Built once and shared, so every resolve in this class sees the same set of templates.
    /// </summary>
    private static readonly ReceiptTemplateRegistry Templates = Registry();

    /// <summary>
    /// Public so other callers can build an identical registry; only the kitchen order ticket
    /// template is registered here, any other reference is resolved by the registry alone.
    /// </summary>
    public static ReceiptTemplateRegistry Registry() => new(new IReceiptTemplate[]
    {
        new KitchenOrderTicketV1Template()
    });

    public static ReceiptDocument ForBill(BillPrint bill, byte[] logo)
    {
        // The document rides the job entirely or not at all: a valid SIGNED receipt next to a copy object the
        // renderer invented would print exactly what the signature hides.
        ReceiptTemplateReference requested = RequestedTemplate(bill);
        // A blank or whitespace document string counts as absent and sends the bill down the 80
        // millimetre path, which refuses any template other than thermal version 1.
        ReceiptDocument document = string.IsNullOrWhiteSpace(bill.ReceiptDocumentJson)
            ? Legacy80mm(bill, requested)
            : Sent(bill.ReceiptDocumentJson, requested);

        // The logo is set after either path, so a document POS sent never keeps a logo of its own;
        // the legacy path builds its issuer with no logo for this reason.
        document.Issuer.Logo = logo;
        return document;
    }

    /// <summary>
    /// The kitchen ticket, printed against the kitchen order ticket template.
    /// </summary>
    public static ReceiptDocument ForOrder(OrderPrint order, byte[] logo) => new()
    {
        Template = KitchenOrderTicketV1Template.Reference,
        Identity = new ReceiptIdentity
        {
            DocumentNumber = order.ID.ToString(CultureInfo.InvariantCulture),
            OccurredAt = ParseLocal(order.Date),
            RenderedAt = ParseLocal(order.PrintDate),
            CopyNumber = Math.Max(order.CopyCount, order.PrintedCopies)
        },
        Issuer = Issuer(order.Company, logo),
        Presentation = new ReceiptPresentation
        {
            SubHeading = JoinLines(order.TableName, string.IsNullOrWhiteSpace(order.StoreName) ? null : "Outlet : " + order.StoreName),
            WaiterName = order.WaiterName,
            PrintedBy = order.PrintedByUser,
            Note = order.Note,
            Footer = order.ReceiptFooterText
        },
        Lines = (order.OrderItems ?? new List<OrderItem>()).Select(KitchenLine).ToList()
    };

    /// <summary>
    /// Lines use KitchenName being non-null as the marker of the newer shape; an empty KitchenName
    /// still takes this branch and prints an empty name.
    /// </summary>
    private static ReceiptLine KitchenLine(OrderItem item)
    {
        // Side dishes drop blank entries and the waiter note is trimmed, so an all-space note
        // prints nothing rather than an empty note row.
        if (item.KitchenName is not null)
        {
            // POS already assembled the kitchen name; side dishes and the waiter's note travel alongside it.
            return new ReceiptLine
            {
                Name = item.KitchenName,
                UnitPrice = (decimal)item.Price,
                Quantity = (decimal)item.Quantity,
                LineTotal = (decimal)item.LineTotal,
                SideDishes = item.SideDishes?.Where(note => !string.IsNullOrWhiteSpace(note)).ToList(),
                KitchenNote = string.IsNullOrWhiteSpace(item.WaiterNote) ? null : item.WaiterNote.Trim()
            };
        }

        // A legacy ticket line: the note, if any, is appended to the name.
        return new ReceiptLine
        {
            Name = string.IsNullOrWhiteSpace(item.Note) ? item.Name ?? string.Empty : item.Name + "\n--> [" + item.Note + "]",
            UnitPrice = (decimal)item.Price,
            Quantity = (decimal)item.Quantity,
            LineTotal = (decimal)item.LineTotal
        };
    }

    /// <summary>
    /// Which family runs the job.
    ///
    /// A document family for which no renderer exists cannot silently produce a plain receipt – resolving it is
    /// left to the registry.
    /// </summary>
    public static ReceiptTemplateClass TemplateClass(ReceiptDocument document) =>
        Templates.Resolve(document.Template).TemplateClass;

    /// <summary>
    /// Which template the job asks to be printed against.
    ///
    /// A job that names no template prints the 80 millimetre form. Such a job must therefore also be on the
    /// 80 millimetre form (<see cref="Legacy80mm"/> checks that), because it cannot claim to be a different
    /// worksheet.
    /// </summary>
    private static ReceiptTemplateReference RequestedTemplate(BillPrint bill)
    {
        // A missing version defaults to 1, so an id with no version is treated as version 1 of
        // that template.
        return string.IsNullOrWhiteSpace(bill.ReceiptTemplateId)
            ? ReceiptTemplateReference.ThermalV1
            : new ReceiptTemplateReference { Id = bill.ReceiptTemplateId, Version = bill.ReceiptTemplateVersion ?? 1 };
    }

    private static ReceiptDocument Sent(string json, ReceiptTemplateReference requested)
    {
        // A JSON literal null deserializes to null and is refused here; malformed JSON throws from
        // the deserializer instead.
        var document = JsonConvert.DeserializeObject<ReceiptDocument>(json)
            ?? throw new InvalidOperationException("The receipt document POS sent is empty.");

        // A document on a different worksheet than the one selected would print the wrong form.
        if (TemplateClass(document) != Templates.Resolve(requested).TemplateClass)
        {
            // Comparison is by template class, not by id and version, so a document on another
            // version of the same family is accepted.
            throw new InvalidOperationException("The receipt document does not match the selected print template.");
        }

        return document;
    }

    /// <summary>
    /// A bill POS sent without a document. Refused unless it really is the 80 millimetre thermal form, and
    /// unless the tourism tax guard lets it through.
    /// </summary>
    private static ReceiptDocument Legacy80mm(BillPrint bill, ReceiptTemplateReference requested)
    {
        // The id comparison ignores case but the version must be exactly thermal version 1.
        if (!string.Equals(requested.Id, ReceiptTemplateReference.ThermalV1.Id, StringComparison.OrdinalIgnoreCase)
            || requested.Version != ReceiptTemplateReference.ThermalV1.Version)
        {
            throw new InvalidOperationException(
                $"POS selected the '{requested.Id}' receipt but did not send the document to print it from.");
        }

        // Runs before any building, so a refused bill never produces a partial document.
        TourismTaxLegacyGuard.RefuseTourismTax(bill);

        bool refunded = bill.IsRefunded;
        // Refunds print negated money amounts; unit prices, quantities and rates keep their sign.
        // A 1500 total refunds as -1500.
        decimal sign = refunded ? -1m : 1m;
        // Only the matching tax block is taken; when there is none, or ShowVSDC is false, the
        // receipt carries no fiscal section.
        BillTaxMeta? fiscalReceipt = FiscalReceipt(bill, refunded);
        ReceiptKind kind = Kind(bill, refunded);

        // The legacy document always names thermal version 1, whatever casing the request used.
        return new ReceiptDocument
        {
            Template = ReceiptTemplateReference.ThermalV1,
            Identity = new ReceiptIdentity
            {
                DocumentNumber = bill.ID.ToString(CultureInfo.InvariantCulture),
                DocumentGuid = bill.Guid,
                Kind = kind,
                OccurredAt = ParseLocal(bill.Date),
                RenderedAt = ParseLocal(bill.PrintDate),
                CopyNumber = bill.CopyCount,
                IsCopy = bill.IsCopy,
                IsTraining = bill.InTrainingMode
            },
            Issuer = Issuer(bill.Company, logo: null),
            Customer = new ReceiptCustomer { Name = bill.CustomerName ?? string.Empty, Tin = bill.CustomerTIN ?? string.Empty, Phone = bill.CustomerPhone ?? string.Empty },
            Presentation = new ReceiptPresentation
            {
                CurrencyCode = bill.CurrencyCode ?? string.Empty,
                Heading = bill.HeadingText,
                SubHeading = SubHeading(bill, refunded),
                Warning = !string.IsNullOrWhiteSpace(bill.WarningMessage)
                    ? bill.WarningMessage
                    : ReceiptPresentationLabels.RequiresNotOfficialWarning(kind, bill.IsCopy, bill.InTrainingMode)
                        ? "THIS IS NOT AN OFFICIAL RECEIPT"
                        : null,
                Note = bill.Note,
                Footer = bill.ReceiptFooterText,
                CashierName = bill.CashierName,
                WaiterName = bill.WaiterName,
                PaymentMethods = PaymentMethods(bill.PaymentMethodClasses),
                PurchaseCode = bill.PurchaseCode
            },
            Totals = new ReceiptTotals
            {
                SubTotal = (decimal)bill.SubTotal * sign,
                TaxTotal = (decimal)bill.Taxes * sign,
                DiscountTotal = (decimal)bill.TotalDiscount * sign,
                DiscountRate = (decimal)bill.DiscountRate,
                PaidTotal = (decimal)bill.AmoundPaid * sign,
                CreditTotal = SettledOnCredit(bill) ? Math.Max(0m, (decimal)bill.Total - (decimal)bill.AmoundPaid) * sign : 0m,
                GrandTotal = (decimal)bill.Total * sign,
                IsComplementary = bill.IsComplementary
            },
            Fiscal = fiscalReceipt is null || !bill.ShowVSDC ? null : Fiscal(fiscalReceipt, bill),
            Lines = (bill.BillItems ?? new List<BillItem>()).Select(line => new ReceiptLine
            {
                Code = line.Code ?? string.Empty,
                Name = line.Name ?? string.Empty,
                UnitPrice = (decimal)line.Price,
                Quantity = (decimal)line.Quantity,
                LineTotal = (decimal)line.LineTotal * sign,
                TaxCode = line.TaxTypeCode,
                DiscountRate = (decimal)line.DiscountRate,
                DiscountAmount = (decimal)line.DiscountAmount * sign
            }).ToList(),
            Taxes = (bill.TaxLines ?? new List<BillTaxLine>()).Select(line => new ReceiptTaxLine
            {
                Code = line.Code ?? string.Empty,
                Rate = (decimal)line.Rate,
                TaxableAmount = line.TaxableAmount * sign,
                TaxAmount = line.TaxAmount * sign
            }).ToList()
        };
    }

    private static ReceiptIssuer Issuer(Company? company, byte[]? logo) => new()
    {
        Name = company?.Name ?? string.Empty,
        Tin = company?.TIN ?? string.Empty,
        Address = company?.Address ?? string.Empty,
        Phone = company?.Phone ?? string.Empty,
        Email = company?.Email ?? string.Empty,
        Logo = logo
    };

    /// <summary>
    /// The fiscal facts that print on the receipt: the last tax block for a sale, and the last refund
    /// ("R") block for a refund.
    /// </summary>
    private static BillTaxMeta? FiscalReceipt(BillPrint bill, bool refunded)
    {
        // Each block with the fiscal key is deserialized in order; a value that reads as JSON null
        // stays as a null entry, and malformed JSON throws.
        List<BillTaxMeta?> documents = (bill.MetaData ?? new List<BillMeta>())
            .Where(meta => meta.MetaKey == FiscalMetaKey)
            .Select(meta => JsonConvert.DeserializeObject<BillTaxMeta>(meta.MetaValue))
            .ToList();

        if (!refunded)
        {
            // A sale takes the last block of any type, which can be null if the last entry was a
            // JSON null.
            return documents.LastOrDefault();
        }

        // A refund only takes a block whose receipt type code is exactly "R", so the original
        // sale's block is never printed on it.
        return documents.LastOrDefault(document => document?.ReceiptTypeCode == "R");
    }

    /// <summary>
    /// The receipt number prints as receipt/total, for example 12/340.
    /// </summary>
    private static ReceiptFiscalInformation Fiscal(BillTaxMeta filed, BillPrint bill) => new()
    {
        MrcNumber = filed.MrcNumber ?? string.Empty,
        SdcId = filed.SdcId ?? string.Empty,
        ReceiptNumber = $"{filed.ReceiptNumber}/{filed.TotalReceiptNumber}",
        SdcReceiptNumber = filed.ReceiptNumber.ToString(CultureInfo.InvariantCulture),
        InvoiceNumber = filed.InvoiceNumber.ToString(CultureInfo.InvariantCulture),
        InternalData = filed.InternalData ?? string.Empty,
        Signature = filed.ReceiptSignature ?? string.Empty,
        ReceiptTypeCode = filed.ReceiptTypeCode ?? string.Empty,
        TransactionTypeCode = filed.TransactionTypeCode ?? string.Empty,
        OriginalReceiptNumber = bill.OriginalReceiptNumber,
        PublishedAt = DateTime.TryParseExact(filed.VsdcReceiptPublishDate, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var published)
            ? new DateTimeOffset(published.Ticks, TimeSpan.Zero)
            : ParseLocal(bill.Date)
    };

    /// <summary>
    /// Order matters: refund wins over proforma, and proforma over the payment-based kinds.
    /// </summary>
    private static ReceiptKind Kind(BillPrint bill, bool refunded)
    {
        if (refunded)
        {
            return ReceiptKind.Refund;
        }

        if (bill.SubHeadingText?.IndexOf("PROFORMA", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return ReceiptKind.Proforma;
        }

        var methods = bill.PaymentMethodClasses?.ToList() ?? new List<PaymentMethodClassification>();
        // Invoice only when every method is credit; an empty list stays a tax invoice, and mixed
        // credit with cash does too.
        if (methods.Count > 0 && methods.All(method => method == PaymentMethodClassification.CreditSale))
        {
            return ReceiptKind.Invoice;
        }

        return ReceiptKind.TaxInvoice;
    }

    private static string? SubHeading(BillPrint bill, bool refunded)
    {
        string? configured = bill.SubHeadingText?.Trim();
        // A configured heading already mentioning REFUND is kept as is, so the word is never
        // printed twice.
        if (!refunded || configured?.IndexOf("REFUND", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return configured;
        }

        // Blank parts are dropped, so a refund with no original number and no heading prints just
        // "REFUND".
        return JoinLines("REFUND",
            string.IsNullOrWhiteSpace(bill.OriginalReceiptNumber) ? null : "REF. NORMAL RECEIPT#: " + bill.OriginalReceiptNumber.Trim(),
            configured);
    }

    private static bool SettledOnCredit(BillPrint bill)
    {
        return bill.PaymentMethodClasses?.Contains(PaymentMethodClassification.CreditSale) == true;
    }

    private static string? PaymentMethods(IEnumerable<PaymentMethodClassification>? methods)
    {
        // Methods join with "|" in their given order; an unnamed value prints its enum name, and
        // no methods gives an empty string.
        return string.Join("|", (methods ?? Enumerable.Empty<PaymentMethodClassification>()).Select(method =>
            method switch
            {
                PaymentMethodClassification.DigitalWallet => "Wallet",
                PaymentMethodClassification.CreditSale => "Credit",
                PaymentMethodClassification.MobilePayment => "Mobile Money",
                PaymentMethodClassification.BankTransfer => "Bank",
                PaymentMethodClassification.Card => "Debit/Credit Card",
                _ => method.ToString()
            }));
    }

    /// <summary>
    /// A slightly defensive parse, so that a malformed timestamp prints the current time instead of refusing
    /// the whole job.
    /// </summary>
    private static DateTimeOffset ParseLocal(string? value)
    {
        // The clock has its local value stamped with a zero offset, the same way parsed times are,
        // so both print as written without conversion.
        return DateTime.TryParseExact(value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            ? new DateTimeOffset(parsed.Ticks, TimeSpan.Zero)
            : new DateTimeOffset(DateTime.Now.Ticks, TimeSpan.Zero);
    }

    private static string? JoinLines(params string?[] lines)
    {
        // Returns null rather than an empty string when every part is blank, so optional fields
        // stay absent.
        var joined = string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        return joined.Length == 0 ? null : joined;
    }
}
