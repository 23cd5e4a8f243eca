/*
 * Notation with its name and active flags, plus its elements, levels and connectors. Only
 * NotationConnectors starts as an empty list; the other lists stay null until they are set or
 * loaded.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class Notation : ICachedResource
{
    public int Id { get; set; }

    public string Name { get; set; }

    public bool IsActive { get; set; }

    public bool IsRulesActive { get; set; }

    public List<NotationElement> NotationElements { get; set; }

    public List<LevelSetting> LevelSettings { get; set; }

    public List<NotationConnector> NotationConnectors { get; set; } = [];
}
