/*
 * Immutable record describing one map by id, title, identifier and level, with its place in the
 * hierarchy held as a PostgreSQL ltree path.
 */
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.ProcessModeling.Map.Cascade
{
    /// <summary>
    /// Stores map identity and hierarchy metadata.
    /// </summary>
    public sealed record SubtreeMapInfo
    {
        public Guid MapId { get; init; }
        public LTree Path { get; init; }
        public string Title { get; init; } = string.Empty;
        public string Identifier { get; init; } = string.Empty;
        /// <summary>
        /// Stored as a byte, so Level ranges from 0 to 255.
        /// </summary>
        public byte Level { get; init; }
    }
}
