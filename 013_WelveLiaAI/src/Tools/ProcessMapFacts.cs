using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Shared.Helpers;

namespace WelveLia.AI.Tools;

/// <summary>
/// Counts of a laid-out map: elements (nodes other than lanes, pools and groups), connectors,
/// containers (lanes and pools) with their titles, and the elements no connector touches.
/// </summary>
public sealed record ProcessMapFacts(int Elements, int Connectors, int Containers, IReadOnlyList<string> ContainerTitles, IReadOnlyList<string> IsolatedTitles)
{
    public int Isolated => IsolatedTitles.Count;
    public bool HasDefects => Isolated > 0;

    public static ProcessMapFacts FromMap(MapDto map)
    {
        static bool IsContainer(string? type) => MapServiceHelpers.IsRoad(type)
            || type is not null && (type.Contains("pool", StringComparison.OrdinalIgnoreCase) || type.Contains("lane", StringComparison.OrdinalIgnoreCase));
        var containers = map.Nodes.Where(node => IsContainer(node.Type)).ToList();
        var elements = map.Nodes.Where(node => !IsContainer(node.Type) && !MapServiceHelpers.IsGroup(node.Type)).ToList();
        var linked = map.Connectors.SelectMany(c => new[] { c.Source, c.Target }).ToHashSet();
        return new ProcessMapFacts(
            elements.Count,
            map.Connectors.Count,
            containers.Count,
            containers.Select(node => node.Data?.Label ?? "").Where(title => title.Length > 0).ToList(),
            elements.Where(node => !linked.Contains(node.Id)).Select(node => node.Data?.Label ?? node.Id.ToString()).ToList());
    }
}
