
/*
 * Minimal size and coordinate contracts for map DTOs, settable only at initialization.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public interface IDimensionsDto
{
    public double Width { get; init; }
    public double Height { get; init; }
}

public interface IPositionDto
{
    public double X { get; init; }
    public double Y { get; init; }
}
