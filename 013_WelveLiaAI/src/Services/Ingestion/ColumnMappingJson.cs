using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Each analytics domain has different "natural" key columns — a production
/// log uses an order ID, insurance claims a claim number, IT tickets an
/// incident ID. This parser turns a declared JSON column mapping into the
/// <see cref="ColumnMapping"/> the importer already understands, so no
/// per-domain code is needed.
/// </summary>
public static class ColumnMappingJson
{
    /// <summary>
    /// Case-insensitive binding, so "caseIdColumn" and "CaseIdColumn" both fill the same property.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static ColumnMapping? Parse(string? mappingJson)
    {
        if (string.IsNullOrWhiteSpace(mappingJson))
        {
            return null;
        }

        // Malformed JSON throws JsonException out of this method; the literal "null" deserializes
        // to null and is rejected below.
        var input = JsonSerializer.Deserialize<ColumnMappingInput>(mappingJson, Options);
        // A mapping missing any of the three required columns is treated the same as no mapping at
        // all.
        if (input is null
            || string.IsNullOrWhiteSpace(input.CaseIdColumn)
            || string.IsNullOrWhiteSpace(input.ActivityColumn)
            || string.IsNullOrWhiteSpace(input.TimestampColumn))
        {
            return null;
        }

        // Object column declarations with a blank column or type name are dropped silently; the
        // rest are trimmed.
        var objectColumns = input.ObjectColumns?
            .Where(declaration => !string.IsNullOrWhiteSpace(declaration.Column) && !string.IsNullOrWhiteSpace(declaration.TypeName))
            .Select(declaration => new ObjectColumnMapping(declaration.Column.Trim(), declaration.TypeName.Trim()))
            .ToList();

        // Blank optional columns and an empty object list become null, so consumers only need to
        // check for null.
        return new ColumnMapping(
            input.CaseIdColumn,
            input.ActivityColumn,
            input.TimestampColumn,
            string.IsNullOrWhiteSpace(input.EndTimestampColumn) ? null : input.EndTimestampColumn,
            string.IsNullOrWhiteSpace(input.ResourceColumn) ? null : input.ResourceColumn,
            objectColumns is { Count: > 0 } ? objectColumns : null);
    }

    private sealed record ColumnMappingInput(
        string CaseIdColumn,
        string ActivityColumn,
        string TimestampColumn,
        string? EndTimestampColumn,
        string? ResourceColumn,
        List<ObjectColumnInput>? ObjectColumns = null);

    private sealed record ObjectColumnInput(string Column, string TypeName);
}
