using System;

namespace WelveLia.AI.Models;

/// <summary>
/// Links a document fragment to a specific NodeDoc(step), providing provenance and contextual data
/// for RAG lookups.
/// </summary>
public class FragmentNodeMap
{
    public Guid FragmentId { get; set; }
    public Guid NodeId { get; set; }
    public float Confidence { get; set; }
    /// <summary>
    /// Set when the object is built, not on insert; rows read from the database overwrite it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Navigation properties
    public DocFragment? Fragment { get; set; }
}
