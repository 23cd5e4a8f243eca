/*
 * Immutable EF Core owned value holding an anchor position as RelX and RelY.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

[Owned]
public record ConnectorAnchor(double RelX, double RelY)
{
}
