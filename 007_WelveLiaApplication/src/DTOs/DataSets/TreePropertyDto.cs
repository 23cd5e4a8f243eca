/*
 * A named tree property with selected Guid-label pairs and extra names, plus a comparer that
 * treats both lists as unordered, so instances with the same name and the same items in any order
 * are equal.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class TreePropertyDto
{
    public string Name { get; set; }
    /// <summary>
    /// Both lists are init-only and start empty, but their contents can still change, which would
    /// change the comparer's hash.
    /// </summary>
    public List<KeyValuePair<Guid, string>> SelectedEntity { get; init; } = [];
    public List<string> AdditionalNames { get; init; } = [];

    // Можно не тянуть отдельный Comparer, но так чище, если где-то понадобится Equals(TreeProperty)
    public static readonly IEqualityComparer<TreePropertyDto> Comparer = new TreePropertyDtoEqualityComparer();

    private sealed class TreePropertyDtoEqualityComparer : IEqualityComparer<TreePropertyDto>
    {
        public bool Equals(TreePropertyDto x, TreePropertyDto y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            // Instances of different runtime types never match, even with identical data.
            if (x.GetType() != y.GetType()) return false;

            if (x.Name != y.Name) return false;

            // сравнение как множества:
            if (x.SelectedEntity.Count != y.SelectedEntity.Count) return false;

            // Repeats matter: [a, a] and [a, b] have equal counts but differ once sorted.
            if (x.AdditionalNames.Count != y.AdditionalNames.Count) return false;

            var aAdditional = x.AdditionalNames.Order();
            var bAdditional = y.AdditionalNames.Order();
            if (!aAdditional.SequenceEqual(bAdditional)) return false;

            // The stable OrderBy keeps pairs that share a key in list order, so the order of their
            // values still matters.
            var aItems = x.SelectedEntity
                .OrderBy(p => p.Key)
                .Select(p => $"{p.Key}={p.Value}");

            var bItems = y.SelectedEntity
                .OrderBy(p => p.Key)
                .Select(p => $"{p.Key}={p.Value}");

            if (!aItems.SequenceEqual(bItems)) return false;

            return true;
        }

        public int GetHashCode(TreePropertyDto obj)
        {
            var hc = new HashCode();

            hc.Add(obj.Name);

            foreach (var child in (obj.AdditionalNames ?? []).Order()) hc.Add(child);

            foreach (var p in (obj.SelectedEntity ?? [])
               .OrderBy(p => p.Key))
                hc.Add($"{p.Key}={p.Value}");

            return hc.ToHashCode();
        }
    }
}
