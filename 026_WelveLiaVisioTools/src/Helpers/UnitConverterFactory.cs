/*
 * Returns an inch-to-pixel converter for every unit string passed in.
 */
namespace WelveLia.VisioTools.Helpers;

public static class UnitConverterFactory
{
    public static IUnitConverter GetConverter(string unit)
    {
        return new InchToPixelConverter();
    }
}
