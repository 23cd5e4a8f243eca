/*
 * Describes a data set that can act as an object source, linked to one notation element by id,
 * name and display name.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

public sealed record ObjectRepositorySourceDto(
    [property: JsonPropertyName("dataSetId")] Guid DataSetId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("isSystem")] bool IsSystem,
    [property: JsonPropertyName("notationElementId")] int NotationElementId,
    [property: JsonPropertyName("notationElementName")] string NotationElementName,
    [property: JsonPropertyName("notationElementDisplayName")] string NotationElementDisplayName
);
