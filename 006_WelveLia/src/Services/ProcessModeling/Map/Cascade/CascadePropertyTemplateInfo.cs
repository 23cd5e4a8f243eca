/*
 * Immutable record holding one property template's id, title, data set and group ids, and its node
 * template ids.
 */
namespace WelveLia.Services.ProcessModeling.Map.Cascade
{
    /// <summary>
    /// Template metadata needed for cascade inheritance.
    /// </summary>
    public sealed record CascadePropertyTemplateInfo
    {
        public int PropertyTemplateId { get; init; }
        public string PropertyTemplateTitle { get; init; } = string.Empty;
        public Guid DataSetId { get; init; }
        public Guid PropertyTemplateGroupId { get; init; }
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        public int[] NodeTemplateIds { get; init; } = [];
    }
}
