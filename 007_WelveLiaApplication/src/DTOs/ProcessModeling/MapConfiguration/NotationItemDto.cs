/*
 * Summarizes a notation by its enabled level ids and element count.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record NotationItemDto(int Id, string Name,
    IReadOnlyCollection<int> EnabledLevelIds, int NumberOfElements);
