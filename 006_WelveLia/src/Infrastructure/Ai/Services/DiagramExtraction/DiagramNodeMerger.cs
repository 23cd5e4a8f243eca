/*
 * Merges detections of one diagram node that show up in several overlapping tiles. Each node is
 * compared greedily with the already kept nodes in order, and the first match absorbs it.
 * Survivors are then renamed "n0", "n1", ... in keep order, and their HostId references are
 * rewritten to the new names; kept node objects are mutated in place.
 */
namespace WelveLia.Infrastructure.Ai.Services.DiagramExtraction;

/// <summary>
/// Объединяет узлы, которые перекрываются при склейке тайлов, и переназначает ссылки на узлы.
/// </summary>
public static class DiagramNodeMerger
{
    public static List<VisionNode> MergeAndReassign(IReadOnlyList<VisionNode> nodes)
    {
        var keptNodes = new List<VisionNode>();
        var idRemap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            // Only kept nodes are compared, so a node matching two kept nodes joins the earlier
            // one; cost grows with the square of the node count.
            var existing = keptNodes.FirstOrDefault(n => AreSame(n, node));
            if (existing != null)
                idRemap[node.Id] = existing.Id;
            else
            {
                idRemap[node.Id] = node.Id;
                keptNodes.Add(node);
            }
        }
        var finalIdByOriginal = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps an original id to the kept id it merged into, then to its "nX" name. A HostId that
        // was never seen stays as it is.
        string ResolveFinalId(string originalId) =>
            idRemap.TryGetValue(originalId, out var mergedId)
            && finalIdByOriginal.TryGetValue(mergedId, out var finalId)
                ? finalId
                : originalId;

        // This must be filled before ResolveFinalId runs below, or every lookup falls back to the
        // original id.
        for (var i = 0; i < keptNodes.Count; i++)
            finalIdByOriginal[keptNodes[i].Id] = $"n{i}";

        foreach (var node in keptNodes)
        {
            if (!string.IsNullOrEmpty(node.HostId))
                node.HostId = ResolveFinalId(node.HostId);
            node.Id = finalIdByOriginal[node.Id];
        }

        return keptNodes;
    }

    private static bool AreSame(VisionNode a, VisionNode b)
    {
        // Centres closer than 30 px always merge, whatever the labels.
        var dist = CenterDistance(a, b);
        if (dist < 30)
            return true;
        // Otherwise the limit is max(80, half the smaller short side): 200×100 and 240×120 boxes
        // give 50, so the limit is 80; 400×300 and 500×320 boxes give 150. Within that limit the
        // normalized labels must also match.
        var thr = Math.Max(80.0, 0.5 * Math.Min(MinSide(a), MinSide(b)));
        return dist < thr && NormalizeLabel(a.Label) == NormalizeLabel(b.Label);
    }

    private static double CenterDistance(VisionNode a, VisionNode b)
    {
        var acx = a.X + a.Width / 2.0;
        var acy = a.Y + a.Height / 2.0;
        var bcx = b.X + b.Width / 2.0;
        var bcy = b.Y + b.Height / 2.0;
        return Math.Sqrt((acx - bcx) * (acx - bcx) + (acy - bcy) * (acy - bcy));
    }

    /// <summary>
    /// The short side is floored at 1 so degenerate boxes still yield a positive size.
    /// </summary>
    private static double MinSide(VisionNode node) => Math.Max(1, Math.Min(node.Width, node.Height));

    /// <summary>
    /// "  Check   Order" and "check order" compare equal; a null label becomes "".
    /// </summary>
    private static string NormalizeLabel(string? label) =>
        string.Join(' ',
            (label ?? string.Empty).ToLowerInvariant()
                .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
