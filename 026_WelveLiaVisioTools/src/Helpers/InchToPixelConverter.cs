/*
 * Turns inches into pixels at 96 DPI, so 2 inches gives 192.
 */
namespace WelveLia.VisioTools.Helpers;

public class InchToPixelConverter : IUnitConverter
{
    private const double DPI = 96d;

    public double Convert(double value)
        => value * DPI;
}
