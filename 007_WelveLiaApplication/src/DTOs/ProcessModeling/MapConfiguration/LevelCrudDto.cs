/*
 * Input for saving a level: its enabled notation ids and an optional name.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record LevelCrudDto(IReadOnlyCollection<int> EnabledNotationIds, string? Name = null);
