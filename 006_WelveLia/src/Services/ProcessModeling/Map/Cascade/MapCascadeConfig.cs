/*
 * Immutable record bundling the templates, cascade template ids, cascade node types and a
 * node-type-to-template-ids lookup used for cascade inheritance.
 */
namespace WelveLia.Services.ProcessModeling.Map.Cascade
{
    /// <summary>
    /// Configuration needed for cascade inheritance logic.
    /// </summary>
    public sealed record MapCascadeConfig
    {
        public IReadOnlyList<CascadePropertyTemplateInfo> Templates { get; init; } = [];
        public HashSet<int> CascadeTemplateIds { get; init; } = [];
        public HashSet<string> CascadeNodeTypes { get; init; } = [];
        /// <summary>
        /// Keys use the default case-sensitive ordinal string comparer.
        /// </summary>
        public Dictionary<string, HashSet<int>> TypeToTemplateIds { get; init; } = [];
    }
}
