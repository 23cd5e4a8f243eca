/*
 * A base type for a request to access an entity; subclasses supply the entity id and resource
 * type, which are computed rather than stored. Role starts as Editor, and nothing in this class
 * changes it.
 */
using System.ComponentModel.DataAnnotations.Schema;

using WelveLia.Shared.Enums;

namespace WelveLia.Domain.Common.Entities.Share;

public abstract class EntityAccessRequest
{
    [NotMapped]
    public abstract string EntityIdAsString { get; }

    [NotMapped]
    public abstract AccessRuleResourceType AccessRuleResourceType { get; }

    public required string RequestedBy { get; init; }

    public string? Comment { get; init; }

    public Guid Id { get; protected set; } = Guid.NewGuid();

    public AccessRole Role { get; private set; } = AccessRole.Editor;

    public DateTime RequestedAt { get; protected init; } = DateTime.UtcNow;
}
