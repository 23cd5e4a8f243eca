/*
 * Domain event recording a new map's title, notation, level and optional notation variant, stored
 * in init-only properties.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Map;

[DomainEventType("MapCreated")]
public sealed record MapCreated : DomainEvent
{
    /// <summary>
    /// Leaves every property at its default, so Title and Notation stay null unless an object
    /// initializer sets them.
    /// </summary>
    public MapCreated() { }
    [JsonConstructor]
    internal MapCreated(string title, string notation, byte level, string? notationVariant = null)
    {
        Title = title;
        Notation = notation;
        Level = level;
        NotationVariant = notationVariant;
    }

    public string Title { get; init; }
    public string Notation { get; init; }
    public byte Level { get; init; }
    public string? NotationVariant { get; init; }
}
