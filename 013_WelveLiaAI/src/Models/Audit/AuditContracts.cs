namespace WelveLia.AI.Models.Audit;

/// <summary>Entities whose CreatedAt gets a now() database default.</summary>
public interface IHasCreatedAt { DateTime CreatedAt { get; set; } }

/// <summary>Entities whose UpdatedAt gets a now() database default.</summary>
public interface IHasUpdatedAt { DateTime UpdatedAt { get; set; } }

/// <summary>Soft-deleted rows carry ArchivedAt and are hidden by a query filter.</summary>
public interface ISoftDeletable { DateTime? ArchivedAt { get; set; } }

public interface IOwnedByUser { Guid OwnerUserId { get; set; } }

public interface IUpdatedByUser { Guid? UpdatedByUserId { get; set; } }

/// <summary>An owned entity stamped on create and update.</summary>
public interface IAuditableEntity : IHasCreatedAt, IHasUpdatedAt, IOwnedByUser, IUpdatedByUser { }

/// <summary>Owner ids for rows that no signed-in user created.</summary>
public static class SystemActorIds
{
    public static readonly Guid AiSystem = new("00000000-0000-0000-0000-00000000a1a1");
    public static readonly Guid Scheduler = new("00000000-0000-0000-0000-00000000a1a2");
}
