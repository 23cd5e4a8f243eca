/*
 * A record that carries a callout's new width and height. Both values are marked with
 * DataAnnotations ranges.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record UpdateCalloutSizeMapCommand : BaseMapCommand
{
    public required Guid    CalloutId  { get; init; }

    /// <summary>
    /// The range applies only when a DataAnnotations validator checks the record: 0.5 fails and 1
    /// passes.
    /// </summary>
    [Range(1, double.MaxValue)]
    public required double NewWidth   { get; init; }

    [Range(1, double.MaxValue)]
    public required double NewHeight  { get; init; }
}
