/*
 * Double-precision X/Y pair with value equality that implements IPointD.
 */
namespace WelveLia.Shared.Models
{
    public record struct PointD(double X, double Y) : WelveLia.Shared.Interfaces.IPointD;
}
