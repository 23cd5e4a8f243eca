/*
 * Owned record of one connector waypoint, with X and Y coordinates and a byte Index.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

[Owned]
public record ConnectorWaypoint(double X, double Y, byte Index)
{
}
