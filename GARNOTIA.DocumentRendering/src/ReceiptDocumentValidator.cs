/*
 * Checks a receipt document before any template renders it. Every failure throws
 * ReceiptRenderingException with a message, and the first failing rule stops the check. Validate
 * covers the schema version, the document number, the presence of lines, tourism tax, and the
 * fiscal fields when a fiscal section is present. EnsureTemplateCanPrint needs the resolved
 * template, so it runs after Validate once the template is known.
 */
using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

internal static class ReceiptDocumentValidator
{
    /// <summary>
    /// A tourism-tax receipt may be printed only by a template that renders it. Printing it with a
    /// template that does not would silently drop the tax from the document, so refusing here
    /// turns that silent shortfall into a failure the operator sees.
    /// </summary>
    public static void EnsureTemplateCanPrint(ReceiptDocument document, IReceiptTemplate template)
    {
        // Only schema 2 is checked, so a schema-1 document passes with any template; a template
        // opts in by implementing the IRendersTourismTax marker interface.
        if (document.SchemaVersion == 2
            && template is not IRendersTourismTax)
        {
            throw new ReceiptRenderingException(
                $"Receipt template '{template.Id}' version {template.Version} cannot print tourism tax.");
        }
    }

    public static void Validate(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // This pattern rejects every other value, such as 0, 3 or a negative number.
        if (document.SchemaVersion is not 1
            and not 2)
        {
            throw new ReceiptRenderingException(
                $"Unsupported receipt document schema {document.SchemaVersion}.");
        }

        // A number made only of spaces counts as missing.
        if (string.IsNullOrWhiteSpace(document.Identity.DocumentNumber))
        {
            throw new ReceiptRenderingException("Receipt document number is required.");
        }

        // A null Lines collection and an empty one both fail here.
        if (document.Lines is not { Count: > 0 })
        {
            throw new ReceiptRenderingException("A receipt must contain at least one line.");
        }

        // Tourism tax is checked before the early return below, because one of its rules needs a
        // fiscal section.
        ValidateTourismTax(document);

        // A non-fiscal receipt has no fiscal fields to check.
        if (document.Fiscal is null)
        {
            return;
        }

        // All blank fields are collected so one message names them all, in this order: an empty
        // MrcNumber and a null SdcId give "Fiscal receipt is missing MRC, SDC ID."
        var missingFields = new[]
            {
                (document.Fiscal.MrcNumber, "MRC"),
                (document.Fiscal.SdcId, "SDC ID"),
                (document.Fiscal.ReceiptNumber, "receipt number"),
                (document.Fiscal.ReceiptTypeCode, "receipt type code"),
                (document.Fiscal.TransactionTypeCode, "transaction type code"),
            }
            .Where(value => string.IsNullOrWhiteSpace(value.Item1))
            .Select(value => value.Item2)
            .ToList();
        if (missingFields.Count > 0)
        {
            throw new ReceiptRenderingException(
                $"Fiscal receipt is missing {string.Join(", ", missingFields)}.");
        }
    }

    private static void ValidateTourismTax(ReceiptDocument document)
    {
        var receiptTax = document.TourismTax;
        var v2 = document.SchemaVersion == 2;

        // A schema-1 document cannot carry tourism tax, and a schema-2 document that omits it
        // would read as "no tourism tax" to a printer that does not know the field. Refusing
        // either direction keeps the version's meaning unambiguous at the wire.
        if (receiptTax is not null && !v2)
        {
            throw new ReceiptRenderingException(
                "A receipt carrying tourism tax must be schema 2.");
        }

        if (receiptTax is null && v2)
        {
            throw new ReceiptRenderingException(
                "A schema 2 receipt must carry its tourism tax.");
        }

        // The comparison trims and ignores case, so " tt " passes and "TX" fails. A null category
        // means the line has none, and the message shows the value untrimmed.
        var unknownCategory = document.Lines
            .Select(line => line.TourismTaxCategory)
            .FirstOrDefault(category => category is not null
                && !string.Equals(category.Trim(), "TT", StringComparison.OrdinalIgnoreCase));
        if (unknownCategory is not null)
        {
            throw new ReceiptRenderingException(
                $"Unknown tourism tax category '{unknownCategory}'.");
        }

        var anyLineCarriesTax = document.Lines.Any(line => line.CarriesTourismTax());

        // By this point a null tax can only come from a schema-1 document, since schema 2 without
        // tax has already thrown.
        if (receiptTax is null)
        {
            if (anyLineCarriesTax)
            {
                throw new ReceiptRenderingException(
                    "A receipt line carries tourism tax but the receipt does not.");
            }

            return;
        }

        if (!receiptTax.Registered)
        {
            throw new ReceiptRenderingException(
                "Tourism tax is printed only for a tourism-tax registered taxpayer.");
        }

        if (document.Fiscal is null)
        {
            throw new ReceiptRenderingException(
                "Tourism tax is printed only on a fiscal receipt.");
        }

        // A nonzero total needs at least one taxed line, while a zero total with no taxed line is
        // allowed.
        if (receiptTax.TotalTourismTax != 0 && !anyLineCarriesTax)
        {
            throw new ReceiptRenderingException(
                "A receipt states tourism tax but no line carries it.");
        }

        // The no-tourism-tax notice and a taxed line exclude each other.
        if (receiptTax.ShowNoTourismTaxNotice && anyLineCarriesTax)
        {
            throw new ReceiptRenderingException(
                "A receipt with a tourism-tax line cannot say it has no tourism tax.");
        }
    }
}
