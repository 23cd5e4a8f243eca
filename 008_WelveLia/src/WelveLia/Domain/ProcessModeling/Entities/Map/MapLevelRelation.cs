namespace WelveLia.Domain.ProcessModeling.Entities.Map;

/// <summary>A link between a child map and its parent map, both named by identifier.</summary>
public class MapLevelRelation
{
    public Guid Id { get; set; }
    public string? Identifier { get; set; }
    public string ChildMapIdentifier { get; set; } = string.Empty;
    public string? ParentMapIdentifier { get; set; }
    public byte ChildMapLevel { get; set; }
    public byte ParentMapLevel { get; set; }
    public byte MapVisibilityLevel { get; set; }
    public int ReferenceTypeId { get; set; }
    public bool IsActive { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>An error written when a relation of a map is put on hold.</summary>
public class MapRelationErrorLog
{
    public Guid Id { get; set; }
    public Guid? RelationId { get; set; }
    public string? RelationIdentifier { get; set; }
    public string? ChildMapIdentifier { get; set; }
    public string? ParentMapIdentifier { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>A reference of a map (ExtendedObID) to another map (Json holds its id).</summary>
public class ReferenceData
{
    public Guid Id { get; set; }
    public string? ExtendedObID { get; set; }
    public string? Json { get; set; }
    public string? Identifier { get; set; }
    public int ReferenceTypeId { get; set; }
    public bool IsActive { get; set; }
    public bool Status { get; set; }
}

/// <summary>Stored settings; the kind is told by the discriminator.</summary>
public class StoredConfiguration
{
    public Guid Id { get; set; }
}

public class AdminConfiguration : StoredConfiguration
{
    public bool LinkReadiness { get; set; }
    public MapRelationErrorMode MapRelationErrorMode { get; set; }
}

public enum MapRelationErrorMode
{
    Silent,
    OnHold
}

public static class LinkReferenceTypes
{
    public const int Reference = 1;
}

public static class MapRelationStatuses
{
    public const string Updated = "Updated";
    public const string OnHold = "OnHold";
}
