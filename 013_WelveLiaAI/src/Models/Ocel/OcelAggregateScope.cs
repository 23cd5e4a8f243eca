/*
 * Describes which slice of a business process an OCEL aggregate covers: an optional UTC window, a
 * period mode, and optional lists of source systems and object types. Validate requires the window
 * to be given whole, and requires any mode other than All to come with a window.
 */
namespace WelveLia.AI.Models.Ocel
{
    /// <summary>
    /// Область расчёта агрегата OCEL.
    /// </summary>
    public sealed partial record OcelAggregateScope
    {
        public required Guid BusinessProcessId { get; init; }
        public DateTime? FromUtc { get; init; }
        public DateTime? ToUtc { get; init; }
        public WelveLia.Mining.Models.PeriodScopeMode Mode { get; init; } = WelveLia.Mining.Models.PeriodScopeMode.All;
        public IReadOnlyCollection<string>? SourceSystems { get; init; }
        public IReadOnlyCollection<string>? ObjectTypes { get; init; }

        /// <summary>
        /// An empty list counts as no filter, the same as null.
        /// </summary>
        public bool HasSourceFilter => SourceSystems is not null && SourceSystems.Count > 0;
        public bool HasObjectTypeFilter => ObjectTypes is not null && ObjectTypes.Count > 0;
        public bool HasWindow => FromUtc.HasValue && ToUtc.HasValue;
        public void Validate()
        {
            // Throws when exactly one bound is set; both set or both null pass.
            if ((FromUtc.HasValue is false) != (ToUtc.HasValue is false))
            {
                throw new ArgumentException(
                    "Окно задаётся обеими границами",
                    nameof(FromUtc));
            }

            if (HasWindow is false &&
                Mode != WelveLia.Mining.Models.PeriodScopeMode.All)
            {
                throw new ArgumentException(
                    "Режим охвата без окна не имеет смысла",
                    nameof(Mode));
            }
        }
    }
}
