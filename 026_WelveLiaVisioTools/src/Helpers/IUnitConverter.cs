/*
 * Converts a single length value from one unit into another.
 */
namespace WelveLia.VisioTools.Helpers;

public interface IUnitConverter
{
    double Convert(double value);
}
