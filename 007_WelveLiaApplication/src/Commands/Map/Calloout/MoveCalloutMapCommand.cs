/*
 * A record that carries a callout's new X and Y position and an optional target group.
 */
namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record MoveCalloutMapCommand : BaseMapCommand
{
    public required Guid  CalloutId   { get; init; }

    public required double NewX       { get; init; }

    public required double NewY       { get; init; }

    /// <summary>
    /// This property may be null, unlike the required ones, and the record itself gives no meaning
    /// to null.
    /// </summary>
    public Guid?  NewGroupId  { get; init; }
}
