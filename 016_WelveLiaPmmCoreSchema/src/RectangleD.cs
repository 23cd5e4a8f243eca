using WelveLia.Shared.Interfaces;

namespace WelveLia.Shared.Models;

/// <summary>
/// A rectangle with fractional coordinates: top-left corner and size.
/// </summary>
public record struct RectangleD(double X, double Y, double Width, double Height) : IBounds;
