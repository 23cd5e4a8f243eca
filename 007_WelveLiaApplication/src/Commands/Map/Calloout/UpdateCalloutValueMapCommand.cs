/*
 * A record that carries a callout ID and an optional new value, which may be null.
 */
namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record UpdateCalloutValueMapCommand : BaseMapCommand
{
    public required Guid    CalloutId  { get; init; }

    public string?          NewValue   { get; init; }
}
