/*
 * Serializes history action payloads to JSON, and reading one throws NotSupportedException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;

namespace WelveLia.Domain.Common.Converters;

public class ActionPayloadConverter : JsonConverter<HistoryActionPayload>
{
    public override HistoryActionPayload Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(Utf8JsonWriter writer, HistoryActionPayload value, JsonSerializerOptions options)
    {
        // Serializing by value.GetType() rather than the declared base type also writes the
        // members of the derived payload class.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
