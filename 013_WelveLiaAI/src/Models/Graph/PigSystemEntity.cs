using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Graph.Enums;
namespace WelveLia.AI.Models.Graph;

/// <summary>
/// Represents a software application, bot, or legacy system
/// that interacts with the process (discovered from UI logs).
/// </summary>
public class PigSystemEntity
{
    /// <summary>
    /// ActorSystemUsage refers to this row by SystemId and copies Name as SystemName.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public SystemType SystemType { get; set; }
}
