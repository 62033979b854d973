using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;

namespace ObbeRo.Core.Printing;

/// <summary>
/// The 80 millimetre legacy form has no place for tourism tax, so a bill carrying it must come with
/// POS's own document instead of being printed without it.
/// </summary>
public static class TourismTaxLegacyGuard
{
    /// <summary>Throws when a line or tax line of the bill is designated as tourism tax ("B&amp;TT").</summary>
    public static void RefuseTourismTax(BillPrint bill)
    {
        var codes = (bill.BillItems ?? new List<BillItem>()).Select(item => item.TaxTypeCode)
            .Concat((bill.TaxLines ?? new List<BillTaxLine>()).Select(line => line.Code));
        if (codes.Any(CarriesTourismTax))
        {
            throw new InvalidOperationException(
                "This bill carries tourism tax, which the 80 millimetre receipt cannot show. POS must send the receipt document to print it.");
        }
    }

    static bool CarriesTourismTax(string? code) =>
        (code ?? string.Empty).Split('&').Any(part =>
            string.Equals(part.Trim(), ReceiptTourismTaxCategory.Code, StringComparison.OrdinalIgnoreCase));
}
