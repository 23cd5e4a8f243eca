/*
 * Init-only snapshot of a cursor position: physical and relative points, a scaling factor, and the
 * related process and window title.
 */
using System.Diagnostics;
using System.Drawing;

namespace TaskRecorder.Shared.Models;

public class CursorPositionInfo
{
    public Point PhysicalLocation { get; init; }
    public Point RelativeLocation { get; init; }
    public decimal ScalingFactor { get; init; }
    public Process Process { get; init; }
    public string ActiveWindow { get; init; }
}
