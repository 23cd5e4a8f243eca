/*
 * Hand-written JSON conversion for CatalogPropertyDto. Read buffers the object into a JsonDocument
 * and looks up each property by name, also case-insensitively. Write emits the four properties in
 * a fixed order, named through the serializer's naming policy. An object whose MainFieldValue or
 * RowId is missing or null reads as null, not as a partial DTO.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

public sealed class CatalogPropertyDtoConverter : JsonConverter<CatalogPropertyDto>
{
    /// <summary>
    /// Makes the serializer hand JSON null and null values to Read and Write instead of handling
    /// them itself.
    /// </summary>
    public override bool HandleNull => true;

    public override CatalogPropertyDto? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        var mainFieldValue = Read<CatalogFieldValueDto>(root, nameof(CatalogPropertyDto.MainFieldValue), options);
        var rowId = Read<object>(root, nameof(CatalogPropertyDto.RowId), options);

        if (mainFieldValue is null || rowId is null)
        {
            return null;
        }

        return new CatalogPropertyDto
        {
            MainFieldValue = mainFieldValue,
            RowId = rowId,
            AdditionFieldValue = Read<CatalogFieldValueDto>(root, nameof(CatalogPropertyDto.AdditionFieldValue), options),
            DataSetId = Read<Guid?>(root, nameof(CatalogPropertyDto.DataSetId), options) ?? Guid.Empty
        };
    }

    public override void Write(Utf8JsonWriter writer, CatalogPropertyDto? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        Write(writer, nameof(CatalogPropertyDto.MainFieldValue), value.MainFieldValue, options);
        Write(writer, nameof(CatalogPropertyDto.AdditionFieldValue), value.AdditionFieldValue, options);
        Write(writer, nameof(CatalogPropertyDto.DataSetId), value.DataSetId, options);
        Write(writer, nameof(CatalogPropertyDto.RowId), value.RowId, options);
        writer.WriteEndObject();
    }

    private static T? Read<T>(JsonElement root, string propertyName, JsonSerializerOptions options)
    {
        foreach (var property in root.EnumerateObject())
        {
            // An exact match is tried first, then a case-insensitive one, so "rowId" and "RowId"
            // both match. The first matching property wins, and a null value yields default.
            if (property.NameEquals(propertyName) || string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.Null
                    ? default
                    : property.Value.Deserialize<T>(options);
            }
        }

        return default;
    }

    private static void Write<T>(Utf8JsonWriter writer, string propertyName, T value, JsonSerializerOptions options)
    {
        // With a camelCase policy, "MainFieldValue" is written as "mainFieldValue", which Read
        // still finds through its case-insensitive match.
        writer.WritePropertyName(options.PropertyNamingPolicy?.ConvertName(propertyName) ?? propertyName);
        JsonSerializer.Serialize(writer, value, options);
    }
}
