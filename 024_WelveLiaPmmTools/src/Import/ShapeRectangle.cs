/*
 * Holds a shape's center point and its original width and height.
 */
namespace WelveLia.PmmTools.Import;
public record ShapeRectangle(double CenterX, double CenterY, double OriginalWidth, double OriginalHeight);
