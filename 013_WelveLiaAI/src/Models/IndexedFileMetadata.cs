using System;

namespace WelveLia.AI.Models;

/// <summary>
/// Metadata for indexed files (Cache Invalidation Strategy).
/// Allows to skip re-indexing if file hash has not changed.
/// </summary>
public class IndexedFileMetadata
{
    public Guid Id { get; set; }
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// An unchanged hash lets indexing of this file be skipped.
    /// </summary>
    public string FileHash { get; set; } = string.Empty;
    public DateTime LastIndexedAt { get; set; }
    public string Language { get; set; } = "ru";
    public int FragmentCount { get; set; }
    public Guid DocumentId { get; set; }
}
