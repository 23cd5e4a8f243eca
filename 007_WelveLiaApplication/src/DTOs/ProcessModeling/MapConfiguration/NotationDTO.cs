/*
 * Describes a notation by name, two activity flags and two integer lists.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record NotationDTO(int Id, string Name, bool IsActive, bool IsRulesActive,
    IEnumerable<int> LevelSettings, IEnumerable<int> NotationElements);
