using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Writes an enum as its lower-case name ("pending") and reads names in any case.
/// </summary>
public sealed class LowercaseEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Enum.TryParse<T>(reader.GetString(), true, out var value)
            ? value
            : throw new JsonException($"Unknown {typeof(T).Name} value.");

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
}
