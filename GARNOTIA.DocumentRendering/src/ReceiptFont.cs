namespace GARNOTIA.DocumentRendering;

/// <summary>The font styles receipt text is drawn in.</summary>
internal enum ReceiptFont
{
    /// <summary>
    /// Heading is used for centred section titles such as the refund title and SDC INFORMATION.
    /// </summary>
    Heading,
    Normal
}
