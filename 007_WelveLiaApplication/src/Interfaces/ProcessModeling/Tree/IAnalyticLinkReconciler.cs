namespace WelveLia.Application.Interfaces.ProcessModeling.Tree;

/// <summary>
/// Keeps Map.AnalyticParentMapId and the analytic tree projection consistent. Call it only after
/// that projection has been rebuilt for both branches. When the two disagree, the materialized edge
/// wins in the cases described below. upToVersion can be omitted.
/// </summary>
public interface IAnalyticLinkReconciler
{
    /// <summary>
    /// Reconciles Map.AnalyticParentMapId ↔ AnalyticMapTreeProjection after the analytic tree projection has been
    /// rebuilt for two analytic branches. Detects drift between the domain field and the materialized tree
    /// edge, then either fixes the field (when the materialized edge is the source of truth – normal user
    /// edits or DAG cycle repair) or fixes the tree edge (when user data disagrees with it).
    ///
    /// Process:
    ///   1. Attaches edges actually materialized for the two branches but missing in DocumentRelationship
    ///      (direct-projection links from vertices whose MapLevel raise required rebuild attaches them)
    ///   2. Detaches tree edges whose child has no published version among (version saving is async; DB FK
    ///      cascade is just a fallback)
    ///   3. Runs the four-case reconciler:
    ///        a. Tree edge exists, field missing      → set Map.AnalyticParentMapId
    ///        b. Field exists, tree edge missing       → attach the analytic vertex
    ///        c. Child detached, field still set       → clear Map.AnalyticParentMapId (ParentMapId preserved)
    ///        d. Field says Parent X, tree says Parent Y → follow the tree: the analytic tree is the extractor of
    ///           the DAG projection, multi-parent is allowed, so field/tree disagreement is drift — retreat the
    ///           child under Y and leave the field on X untouched
    /// </summary>
    Task ReconcileAsync(
        Guid mapId,
        Guid sourceBranchId,
        Guid targetBranchId,
        long? upToVersion = null,
        CancellationToken ct = default);
}
