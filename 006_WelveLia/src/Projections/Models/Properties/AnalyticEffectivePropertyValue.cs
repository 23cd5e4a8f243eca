/*
 * Stores the properties in effect for one element of a map on a branch, together with a status, an
 * update time and an optional source note.
 */
namespace WelveLia.Projections.Models.Properties;

using System;
using System.Collections.Generic;

using WelveLia.Domain.ProcessModeling.Aggregates;

using System.ComponentModel.DataAnnotations.Schema;

public class AnalyticEffectivePropertyValue
{
    public Guid Id { get; set; }

    public Guid MapId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ElementId { get; set; }

    public PropertyElementType ElementType { get; set; }

    public EffectivePropertyStatus Status { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }

    /// <summary>
    /// Nullable, so rows may carry no source note.
    /// </summary>
    public string? SourceInfo { get; set; }

    /// <summary>
    /// Persisted as a single jsonb column, and the list starts empty rather than null on new
    /// instances.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<PropertyStateBase> Properties { get; set; } = new();
}
