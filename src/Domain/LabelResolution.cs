/*
 * Label file formats, page layouts and print resolutions, whose numeric values equal DPI.
 */
namespace MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

public enum LabelFormatType
{
    PDF, ZPL2, PNG
}

public enum LabelLayoutType
{
    A6,
    A7,
    A5
}

public enum LabelResolution
{
    Dpi200 = 200,
    Dpi300 = 300,
    Dpi600 = 600
}
