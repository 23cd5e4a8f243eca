/*
 * An integer rectangle given by its X, Y origin, width and height.
 */
namespace WelveLia.ChromiumCore.Models;

public record Rect(int X, int Y, int Width, int Height);
