/*
 * A two-dimensional point with double X and Y coordinates.
 */
namespace WelveLia.InputModels;

public class Position
{
    public double X { get; set; }

    public double Y { get; set; }
}
