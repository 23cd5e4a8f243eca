using WelveLia.BusinessStudioTools.Constants;
using WelveLia.BusinessStudioTools.Models;
using WelveLia.BusinessStudioTools.Parsing;
using WelveLia.BusinessStudioTools.Schema;
using WelveLia.Shared.Extensions;

namespace WelveLia.BusinessStudioTools.Import;

/// <summary>
/// Projects the Business Studio model index into a tree of supported activities, scoped either to a root or a sub-tree.
/// </summary>
internal sealed class BsTreeCollector
{
    private readonly BsModelRegistry _registry;

    /// <summary>
    /// Indexing a lookup with a missing key returns an empty sequence, so leaf activities need no
    /// check.
    /// </summary>
    private readonly ILookup<string, BsActivityObsolete> childrenLookup;

    /// <summary>
    /// Initializes a new <see cref="BsTreeCollector"/> against the shared registry.
    /// </summary>
    /// <param name="registry">The parsed Business Studio model registry.</param>
    /// <param name="collectChildren">When <see langword="true"/>, builds the parent-to-children index used by sub-tree collection.</param>
    public BsTreeCollector(BsModelRegistry registry, bool collectChildren)
    {
        _registry = registry;
        // This maps an owner GUID to its child activities. Elements whose activity is not in the
        // activity index are dropped. When collectChildren is false the lookup is empty, so every
        // tree node is a leaf and CollectDiagrams returns at most the root's diagram.
        childrenLookup = collectChildren
            ? _registry.Index<BsActivityElement>()
                .Where(element => _registry.Index<BsActivityObsolete>().ContainsKey(element.GuidActivity))
                .ToLookup(
                    element => element.GuidOwner,
                    element => _registry.Index<BsActivityObsolete>().GetByKey(element.GuidActivity))
            : Enumerable.Empty<BsActivityObsolete>().ToLookup(x => x.Key, x => x);
    }

    /// <summary>
    /// Collects every supported top-level activity (one whose notation is part of
    /// <see cref="BsConstants.SupportedNotations"/> and which does not appear as a child of any other activity).
    /// </summary>
    public IEnumerable<BsActivityObsolete> CollectRoots() =>
        _registry.Index<BsActivityObsolete>()
            .Where(activity => BsConstants.SupportedNotations.Contains(activity.ActivityType))
            .Where(activity => !_registry.Index<BsActivityElement>().ContainsKey(activity.Key));

    /// <summary>
    /// Collects every diagram file in the supported subtree rooted at <paramref name="activityId"/>.
    /// </summary>
    public IEnumerable<BsActivityDiagramFile> CollectDiagrams(string activityId) =>
        CollectBranch(activityId)
            .Flatten(node => node.Children)
            .Select(node => _registry.Index<BsActivityDiagramFile>().GetByKey(node.ActivityId))
            .OfType<BsActivityDiagramFile>();

    private IEnumerable<BsTreeNode> CollectTree(IEnumerable<BsActivityObsolete> activities)
    {
        foreach (var activity in activities)
        {
            // An unsupported activity is pruned together with its whole subtree, and its children
            // are never visited.
            if (!BsConstants.SupportedNotations.Contains(activity.ActivityType))
            {
                continue;
            }

            var childActivities = childrenLookup[activity.Key];
            // Children are built eagerly, one level per recursion. Owner links are expected to
            // form a tree, since a cycle would recurse without end.
            yield return new BsTreeNode
            {
                ActivityId = activity.Key,
                Notation = activity.ActivityType,
                Children = CollectTree(childActivities).ToArray(),
                Name = activity.Name ?? activity.ActivityName ?? activity.Key,
            };
        }
    }

    private IEnumerable<BsTreeNode> CollectBranch(string activityId)
    {
        var branchRoot = _registry.Index<BsActivityObsolete>().GetByKey(activityId);
        // An unknown activity ID gives an empty branch rather than an error.
        return branchRoot == null
            ? []
            : CollectTree([branchRoot]);
    }
}
