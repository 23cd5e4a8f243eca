/*
 * A level entry that lists its enabled notation ids; System.Text.Json omits Name when it is null.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record LevelItemDto(int Id, int LevelNumber, IReadOnlyCollection<int> EnabledNotationIds, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name = null);
