/*
 * Describes a reference to a data-set record from a space, process, map element and one of its
 * properties. Ids and most names are required; space name and process number are optional, and
 * SelectedEntity stays out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetRecordDependencyDto
{
    public required Guid SpaceId { get; set; }

    public string? SpaceName { get; set; }

    public required Guid ProcessId { get; set; }

    public required string ProcessName { get; set; }

    public string? ProcessNumber { get; set; }

    public required Guid MapElementId { get; set; }

    public required string MapElementName { get; set; }

    public required int MapElementPropId { get; set; }

    public required string MapElementPropName { get; set; }

    [JsonIgnore]
    public List<KeyValuePair<Guid, string>>? SelectedEntity { get; set; }
}
