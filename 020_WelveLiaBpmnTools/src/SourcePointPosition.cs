/*
 * Sides of a node box used when placing connection points, valued one to four.
 */
namespace WelveLia.BpmnTools;

internal enum SourcePointPosition
{
    Left = 1,
    Top = 2,
    Right = 3,
    Bottom = 4
}
