using System;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;

namespace WelveLia.Projections.Models;

/// <summary>
/// Persisted, versioned snapshot of a single property template as it belonged to the Map's
/// notation family level at the time a VersionNode was captured.
/// </summary>
public class PropertyTemplateSnapshot
{
    // ---- Projection key / versioning ---------------------------------
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MapId { get; set; }
    /// <summary>
    /// These three fields tie the snapshot to one published version of one map, captured from one
    /// branch.
    /// </summary>
    public int PublishedVersionNumber { get; set; }
    public Guid SourceBranchId { get; set; }

    // ---- Snapshot payload -- structurally mirrors PropertyTemplateDto -
    public int PropertyTemplateId { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public int TypeId { get; set; }
    public string Value { get; set; }
    public string Formula { get; set; }

    [Obsolete()]
    public PropertyGroup PropertyGroupId { get; set; }

    public Guid PropertyTemplateGroupId { get; set; }
    public string Comment { get; set; }
    public bool DefaultProperty { get; set; }
    public bool Visible { get; set; }
    public bool IsRequired { get; set; }
    public bool IsMulti { get; set; }
    public bool IsInheritance { get; set; }
    public int Order { get; set; }
    public int Priority { get; set; }

    public OrgStructTemplateSnapshot? OrgStructureTemplate { get; set; }
    public DataSetPropertyTemplateSnapshot? DataSetPropertyTemplate { get; set; }

    // ---- Derived status flags ----------------------------------------
    public bool IsSystem => !Visible && DefaultProperty;
    /// <summary>
    /// Reduces to Visible || DefaultProperty, so only a template that is both hidden and not
    /// default is inactive. Example: Visible false and DefaultProperty true make both IsSystem and
    /// IsActive true.
    /// </summary>
    public bool IsActive => IsSystem || Visible;
    public int NodeTemplateId { get; set; }
    /// <summary>
    /// Nullable, unlike NodeTemplateId, so readers must handle a missing level number.
    /// </summary>
    public int? LevelNumber { get; set; }
    public string NotationElementName { get; set; } = string.Empty;

    /// <summary>
    /// The UTC time this snapshot row was created — informational only.
    /// </summary>
    public DateTimeOffset SnapshotCreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
