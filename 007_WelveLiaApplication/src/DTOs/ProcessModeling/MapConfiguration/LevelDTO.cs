/*
 * A level with its number and the ids of its notations, notation elements and node templates; a
 * null Name is left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record LevelDTO(
    int Id,
    int LevelNumber,
    IEnumerable<int> Notations,
    IEnumerable<int> NotationElements,
    IEnumerable<int> NodeTemplates,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Name = null
);
