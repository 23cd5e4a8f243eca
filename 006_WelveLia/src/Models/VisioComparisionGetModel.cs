/*
 * Pairs a source entry with an optional destination title. Null strings are dropped from the JSON
 * output, while Id and Source are always written.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Models;

public record VisioComparisionGetModel(
    VisioComparisionSourceModel Source,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DestinationTitle);

public record VisioComparisionSourceModel(
    int Id,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string Title,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? IcoBase64);
