using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

// SKELETON: compile surface only; to be replaced by the real drawing surface.
internal sealed class ReceiptCanvas : IDisposable
{
    public ReceiptCanvas(SKCanvas? canvas, ReceiptRenderOptions options, bool monochrome = false, bool pixelWidths = false, float scale = 1f) { }
    public float Bottom => throw new NotImplementedException();
    public void Space(float points) => throw new NotImplementedException();
    public void Rule(bool paint, bool dashed = false, bool light = false) => throw new NotImplementedException();
    public void DrawLegacyIssuer(ReceiptIssuer issuer, bool paint) => throw new NotImplementedException();
    public void LegacyHeading(string text, bool paint) => throw new NotImplementedException();
    public void LegacySubHeading(string text, bool paint) => throw new NotImplementedException();
    public void LegacyHeaderMeta(ReceiptDocument receipt, bool paint) => throw new NotImplementedException();
    public void LegacyTableHeader(bool paint) => throw new NotImplementedException();
    public void LegacyItem(ReceiptLine line, bool paint) => throw new NotImplementedException();
    public void LegacySummary(ReceiptDocument receipt, bool paint) => throw new NotImplementedException();
    public void LegacyFiscal(ReceiptDocument receipt, bool paint) => throw new NotImplementedException();
    public void DrawLegacyPdf417(ReceiptDocument receipt, bool paint) => throw new NotImplementedException();
    public void LegacyFooterText(string text, bool paint) => throw new NotImplementedException();
    public void LegacyLines(string text, bool paint) => throw new NotImplementedException();
    public void KitchenBand(string title, string detail, bool paint) => throw new NotImplementedException();
    public float KitchenQuantityWidth(string quantity) => throw new NotImplementedException();
    public void KitchenItem(string quantity, float quantityWidth, string name, string total, string unitPrice, IReadOnlyList<string>? sideDishes, string? kitchenNote, string? note, bool paint) => throw new NotImplementedException();
    public void SpecFiscalHeader(ReceiptIssuer issuer, bool showComplianceMark, bool paint) => throw new NotImplementedException();
    public void SpecIdentifyingText(string text, bool paint) => throw new NotImplementedException();
    public void Center(string text, ReceiptFont font, bool paint) => throw new NotImplementedException();
    public void SpecRule(bool paint) => throw new NotImplementedException();
    public void SpecPair(string label, string value, bool paint, bool bold = false) => throw new NotImplementedException();
    public ReceiptItemColumns MeasureItemColumns(IEnumerable<(string UnitPrice, string Quantity, string Total)> rows, IEnumerable<string?>? slotLabels) => throw new NotImplementedException();
    public void SpecItem(string name, string unitPrice, string quantity, string total, string? slot, string? discountLabel, string? discountTotal, ReceiptItemColumns columns, bool paint) => throw new NotImplementedException();
    public void SpecStacked(string label, string value, bool paint) => throw new NotImplementedException();
    public void DrawFiscalQr(ReceiptFiscalDisplay fiscal, bool paint) => throw new NotImplementedException();
    public void Dispose() { }
}

internal readonly record struct ReceiptItemColumns(float UnitPrice, float Quantity, float Total, float Slot);
