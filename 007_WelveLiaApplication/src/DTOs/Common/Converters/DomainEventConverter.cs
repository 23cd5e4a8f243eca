/*
 * Converts DomainEvent values to and from JSON using an "EventType" tag. Read looks the tag up in
 * DomainEventTypeRegistry, deserializes the whole object as that concrete type with the same
 * options, then overwrites the base fields from the JSON. Write takes the tag from the type's
 * DomainEventTypeAttribute and writes it and the base fields before the derived type's own
 * properties.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Application.DTOs.Common.Converters;

public class DomainEventConverter : JsonConverter<DomainEvent>
{
    public override DomainEvent? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffers the whole value so the tag can be read first and the same text deserialized
        // again; the using disposes the pooled document when Read returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // GetProperty matches "EventType" case-sensitively and throws if it is absent, so a
        // payload must carry the exact key Write emits.
        var eventType = root.GetProperty("EventType").GetString();
        var actualType = DomainEventTypeRegistry.GetEventType(eventType!);

        if (actualType == null)
            throw new JsonException($"Unknown event type: {eventType}");

        var json = root.GetRawText();
        // Deserializing as the concrete type rather than DomainEvent is what fills the derived
        // properties.
        var evt = (DomainEvent?)JsonSerializer.Deserialize(json, actualType, options);

        if (evt != null)
        {
            // Each base field is set only when its exact C# name is present and parses as the
            // expected type; an "EventId" of "abc" fails TryGetGuid and keeps what deserialization
            // produced.
            if (root.TryGetProperty(nameof(DomainEvent.EventId), out var idProp) && idProp.TryGetGuid(out var guid))
                evt.EventId = guid;

            if (root.TryGetProperty(nameof(DomainEvent.AggregateId), out var aggProp) && aggProp.TryGetGuid(out var aggGuid))
                evt.AggregateId = aggGuid;

            if (root.TryGetProperty(nameof(DomainEvent.BranchId), out var branchProp) && branchProp.TryGetGuid(out var branchGuid))
                evt.BranchId = branchGuid;

            if (root.TryGetProperty(nameof(DomainEvent.Version), out var versionProp) && versionProp.TryGetInt64(out var version))
                evt.Version = version;

            if (root.TryGetProperty(nameof(DomainEvent.Timestamp), out var tsProp) && tsProp.TryGetDateTimeOffset(out var ts))
                evt.Timestamp = ts;

            if (root.TryGetProperty(nameof(DomainEvent.UserId), out var userProp) && userProp.TryGetGuid(out var userGuid))
                evt.UserId = userGuid;
        }

        return evt;
    }

    public override void Write(Utf8JsonWriter writer, DomainEvent value, JsonSerializerOptions options)
    {
        var type = value.GetType();
        var attr = type.GetCustomAttribute<DomainEventTypeAttribute>();

        if (attr is null)
            throw new InvalidOperationException($"Missing DomainEventTypeAttribute on type {type.FullName}");

        // Serializing with the runtime type puts the derived properties in the element so they can
        // be copied after the base fields.
        var rootJson = JsonSerializer.SerializeToElement(value, type, options);

        writer.WriteStartObject();

        // nameof(attr.EventType) yields "EventType", the key Read looks up.
        writer.WriteString(nameof(attr.EventType), attr.EventType);

        // Always write base fields explicitly
        writer.WriteString(nameof(DomainEvent.EventId), value.EventId);
        writer.WriteString(nameof(DomainEvent.AggregateId), value.AggregateId);
        writer.WriteString(nameof(DomainEvent.BranchId), value.BranchId);
        writer.WriteNumber(nameof(DomainEvent.Version), value.Version);
        writer.WriteString(nameof(DomainEvent.Timestamp), value.Timestamp);
        writer.WriteString(nameof(DomainEvent.UserId), value.UserId);

        // Write derived event fields
        foreach (var prop in rootJson.EnumerateObject())
            prop.WriteTo(writer);

        writer.WriteEndObject();
    }
}
