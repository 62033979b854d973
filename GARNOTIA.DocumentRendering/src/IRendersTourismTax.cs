namespace GARNOTIA.DocumentRendering;

/// <summary>Marks a template that prints tourism tax, so a schema 2 document may be given to it.</summary>
internal interface IRendersTourismTax
{
}
