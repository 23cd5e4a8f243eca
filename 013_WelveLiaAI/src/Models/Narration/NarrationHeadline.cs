/*
 * Carries one headline tied to a marker, a snapshot and a millisecond timestamp, with every string
 * defaulting to empty.
 */
namespace WelveLia.AI.Models.Narration;

public sealed class NarrationHeadline
{
    public string MarkerId { get; set; } = string.Empty;
        public Guid SnapshotId { get; set; }
        public long TimestampMs { get; set; }
        public string MarkerKind { get; set; } = string.Empty;
        public string Headline { get; set; } = string.Empty;
        /// <summary>
        /// Set to the UTC time at construction unless a caller overwrites it.
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}
