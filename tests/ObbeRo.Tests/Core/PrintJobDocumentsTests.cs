/*
 * Drives PrintJobDocuments.ForBill and ForOrder, which turn bill and order print requests into
 * ReceiptDocument values. The cases are a refund built from the bill's own fields and tax
 * metadata, a bill that carries a document already serialized, bills refused with an
 * InvalidOperationException, and an order turned into a kitchen ticket. Every call gets the same
 * three-byte logo, and the result must carry it as the issuer's logo.
 */
using GARNOTIA.DocumentRendering.Contracts;
using Newtonsoft.Json;
using ObbeRo.Core.Models;
using ObbeRo.Core.Printing;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class PrintJobDocumentsTests
{
    static readonly byte[] Logo = [1, 2, 3];

    /// <summary>
    /// Bills are parsed from JSON, so the field names in the raw text below, such as "AmoundPaid",
    /// are spelled as the model spells them.
    /// </summary>
    static BillPrint Bill(string json) => JsonConvert.DeserializeObject<BillPrint>(json)!;

    [Fact]
    public void ALegacyRefundBecomesASignedThermalDocumentWithItsRefundBlock()
    {
        var sale = JsonConvert.SerializeObject(new BillTaxMeta { ReceiptTypeCode = "N", ReceiptNumber = 11, TotalReceiptNumber = 300 });
        // Both metadata entries use MetaKey 1. The expected fiscal number 12/340 comes from this
        // refund entry, which is listed first, not from the sale entry with 11/300.
        var refund = JsonConvert.SerializeObject(new BillTaxMeta { ReceiptTypeCode = "R", ReceiptNumber = 12, TotalReceiptNumber = 340, VsdcReceiptPublishDate = "20260102030405" });
        // MetaValue holds each metadata object as a JSON string, hence JsonConvert.ToString.
        // OriginalReceiptNumber is padded with spaces on purpose, and the sub-heading is expected
        // to show it trimmed.
        var bill = Bill($$"""
            { "ID": 9, "IsRefunded": true, "ShowVSDC": true, "OriginalReceiptNumber": " 77 ", "Date": "02/01/2026 10:00:00",
              "Total": 1500, "AmoundPaid": 1500, "PaymentMethodClasses": ["Card", "MobilePayment"],
              "Company": { "Name": "Shop", "TIN": "123" },
              "BillItems": [ { "Name": "Tea", "Price": 500, "Quantity": 3, "LineTotal": 1500, "TaxTypeCode": "B" } ],
              "MetaData": [ { "MetaKey": 1, "MetaValue": {{JsonConvert.ToString(refund)}} }, { "MetaKey": 1, "MetaValue": {{JsonConvert.ToString(sale)}} } ] }
            """);

        var document = PrintJobDocuments.ForBill(bill, Logo);

        Assert.Equal("thermal-v1", document.Template.Id);
        Assert.Equal(ReceiptKind.Refund, document.Identity.Kind);
        Assert.Equal("9", document.Identity.DocumentNumber);
        // A refund turns the totals negative: 3 × 500 = 1500 becomes -1500. The unit price stays
        // at 500.
        Assert.Equal(-1500m, document.Totals.GrandTotal);
        Assert.Equal(500m, document.Lines.Single().UnitPrice);
        Assert.Equal(-1500m, document.Lines.Single().LineTotal);
        Assert.Equal("REFUND\nREF. NORMAL RECEIPT#: 77", document.Presentation.SubHeading);
        // Each payment class becomes a display label, and the labels are joined with "|".
        Assert.Equal("Debit/Credit Card|Mobile Money", document.Presentation.PaymentMethods);
        Assert.Equal("12/340", document.Fiscal!.ReceiptNumber);
        Assert.Equal("Shop", document.Issuer.Name);
        Assert.Equal(Logo, document.Issuer.Logo);
    }

    [Fact]
    public void ASentDocumentIsPrintedAsSentWithTheLocalLogo()
    {
        // The sent template is A4V1, which matches the bill's "a4-v1" id, so the sent document is
        // used as it is.
        var sent = new ReceiptDocument { Template = ReceiptTemplateReference.A4V1, Identity = { DocumentNumber = "A-5" } };
        var bill = new BillPrint { ReceiptTemplateId = "a4-v1", ReceiptDocumentJson = JsonConvert.SerializeObject(sent) };

        var document = PrintJobDocuments.ForBill(bill, Logo);

        Assert.Equal("A-5", document.Identity.DocumentNumber);
        // Only the logo comes from the local machine; the document number is kept from the sent
        // document.
        Assert.Equal(Logo, document.Issuer.Logo);
    }

    /// <summary>
    /// The three rows are: a template asked for with no document sent; a document sent with no
    /// template asked for; and neither, where the bill's "B&amp;TT" item is refused with a message
    /// about tourism tax.
    /// </summary>
    [Theory]
    [InlineData("a4-v1", null, "did not send the document")]
    [InlineData(null, "a4-v1", "does not match the selected print template")]
    [InlineData(null, null, "tourism tax")]
    public void BillsThatCannotPrintAsAskedAreRefused(string? requested, string? sentTemplate, string reason)
    {
        var bill = new BillPrint { ReceiptTemplateId = requested, BillItems = [new BillItem { Name = "Room", TaxTypeCode = "B&TT" }] };
        if (sentTemplate is not null)
            bill.ReceiptDocumentJson = JsonConvert.SerializeObject(new ReceiptDocument { Template = new ReceiptTemplateReference { Id = sentTemplate } });

        var refused = Assert.Throws<InvalidOperationException>(() => PrintJobDocuments.ForBill(bill, Logo));
        Assert.Contains(reason, refused.Message);
    }

    [Fact]
    public void AnOrderBecomesAKitchenTicket()
    {
        // CopyCount is 1 and PrintedCopies is 2, so the copy-number check below shows which of the
        // two the ticket follows.
        var order = new OrderPrint
        {
            ID = 3, TableName = "T4", StoreName = "Bar", CopyCount = 1, PrintedCopies = 2,
            OrderItems =
            [
                new OrderItem { KitchenName = "Steak", Quantity = 2, SideDishes = ["Fries", " "], WaiterNote = " rare " },
                new OrderItem { Name = "Soup", Note = "hot", Quantity = 1 },
            ]
        };

        var ticket = PrintJobDocuments.ForOrder(order, Logo);

        Assert.Equal(ReceiptTemplateClass.KitchenTicket, PrintJobDocuments.TemplateClass(ticket));
        // The ticket's copy number follows PrintedCopies (2), not CopyCount (1).
        Assert.Equal(2, ticket.Identity.CopyNumber);
        Assert.Equal("T4\nOutlet : Bar", ticket.Presentation.SubHeading);
        // The blank side dish " " is dropped.
        Assert.Equal(["Fries"], ticket.Lines[0].SideDishes!);
        Assert.Equal("rare", ticket.Lines[0].KitchenNote);
        // With no KitchenName, the item's Name is used, and its Note is added on a second line as
        // "--> [hot]".
        Assert.Equal("Soup\n--> [hot]", ticket.Lines[1].Name);
    }
}
