/*
 * Renders a kitchen order ticket as one PDF page whose height fits its content. Render calls Draw
 * twice: first on a ReceiptCanvas with no page and paint false, only to measure the height; then
 * on the real page with paint true. Both passes must therefore make the same sequence of calls.
 * Draw stacks the issuer, heading, waiter and send time, an optional reprint band, one block per
 * line and a count summary, and returns the canvas bottom.
 */
using System.Globalization;
using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

public sealed class KitchenOrderTicketV1Template : IReceiptTemplate
{
    public static ReceiptTemplateReference Reference => new() { Id = "kitchen-order-v1", Version = 1 };

    public string Id => "kitchen-order-v1";

    public int Version => 1;

    public ReceiptTemplateClass TemplateClass => ReceiptTemplateClass.KitchenTicket;

    public void Render(ReceiptDocument document, SKDocument pdf, ReceiptRenderOptions options)
    {
        using var measure = new ReceiptCanvas(null, options);
        // The measuring pass gives the content height; the page is never shorter than 72.
        float height = Math.Max(Draw(document, measure, paint: false), 72);
        var page = pdf.BeginPage(options.PageWidth, height);
        page.Clear(SKColors.White);
        using var drawing = new ReceiptCanvas(page, options);
        Draw(document, drawing, paint: true);
        pdf.EndPage();
    }

    internal static float Draw(ReceiptDocument ticket, ReceiptCanvas page, bool paint)
    {
        page.DrawLegacyIssuer(ticket.Issuer, paint);
        page.Rule(paint);
        page.Space(7);
        page.LegacyHeading("KOT # " + ticket.Identity.DocumentNumber, paint);
        if (!string.IsNullOrWhiteSpace(ticket.Presentation.SubHeading))
        {
            page.Space(5);
            page.LegacySubHeading(ticket.Presentation.SubHeading!, paint);
        }
        page.Space(7);
        page.LegacyLines(
            $"Waiter : {ValueOrNa(ticket.Presentation.WaiterName)}\n" +
            $"Sent : {ticket.Identity.OccurredAt.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture)}",
            paint);
        // Only copy numbers of 2 or more get the reprint band, which shows the render time and the
        // trimmed printer name.
        if (ticket.Identity.CopyNumber >= 2)
        {
            page.Space(6);
            page.KitchenBand($"REPRINT · COPY {ticket.Identity.CopyNumber}", ReprintDetail(ticket), paint);
        }
        page.Space(6);
        page.Rule(paint);
        var quantities = ticket.Lines.Select(l => Number(l.Quantity) + " ×").ToList();
        // The widest quantity label sets one column width, so all item names line up; with no
        // lines the width is 0.
        float quantityWidth = quantities.Count == 0 ? 0 : quantities.Max(page.KitchenQuantityWidth);
        for (int lineIndex = 0; lineIndex < ticket.Lines.Count; lineIndex++)
        {
            // A rule separates consecutive items, with none above the first.
            if (lineIndex > 0) page.Rule(paint, false, true);
            var line = ticket.Lines[lineIndex];
            var (baseLine, note) = ItemAndNote(line);
            page.KitchenItem(quantities[lineIndex], quantityWidth, baseLine.Name, Money(line.LineTotal), Money(line.UnitPrice), line.SideDishes, line.KitchenNote, note, paint);
        }
        page.Space(2);
        page.LegacyLines(Count(ticket), paint);
        if (!string.IsNullOrWhiteSpace(ticket.Presentation.Note)) { page.Space(8); page.LegacyFooterText(ticket.Presentation.Note!, paint); }
        if (!string.IsNullOrWhiteSpace(ticket.Presentation.Footer))
        {
            page.Space(6); page.Rule(paint, false, true); page.Space(2);
            page.LegacyFooterText(ticket.Presentation.Footer!, paint); page.Space(4); page.Rule(paint, false, true);
        }
        return page.Bottom;
    }

    private static string ReprintDetail(ReceiptDocument ticket)
    {
        string when = "at " + ticket.Identity.RenderedAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(ticket.Presentation.PrintedBy) ? when : when + " by " + ticket.Presentation.PrintedBy.Trim();
    }

    internal static string Count(ReceiptDocument ticket)
    {
        decimal portions = ticket.Lines.Sum(l => l.Quantity);
        int items = ticket.Lines.Count;
        // Lines with quantities 1.5 and 2 give "3.5 portions, 2 items"; only a sum of exactly 1 is
        // singular.
        return $"{Number(portions)} {(portions == decimal.One ? "portion" : "portions")}, {items} {(items == 1 ? "item" : "items")}";
    }

    /// <summary>
    /// Drops trailing zeros and keeps at most three decimals, so 2.500 becomes "2.5".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    internal static string Money(decimal value) => value.ToString("#,##0.##", CultureInfo.InvariantCulture);
    internal static (ReceiptLine Line, string? Note) ItemAndNote(ReceiptLine line)
    {
        var name = line.Name ?? string.Empty;
        int split = name.IndexOf('\n');
        // "Pasta\r\nNo cheese" splits into name "Pasta" and note "No cheese". The copy keeps only
        // name, prices and quantity, so Draw reads side dishes and kitchen note from the original
        // line.
        return split < 0 ? (line, null) : (new ReceiptLine { Name = name[..split].TrimEnd('\r'), UnitPrice = line.UnitPrice, Quantity = line.Quantity, LineTotal = line.LineTotal }, name[(split + 1)..]);
    }
    private static string ValueOrNa(string? value) => string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
}
