/*
 * A base type for granting one user an access role on an entity on behalf of another; subclasses
 * supply the entity id text and resource type, and neither is mapped.
 */
using System.ComponentModel.DataAnnotations.Schema;

using WelveLia.Shared.Enums;

namespace WelveLia.Domain.Common.Entities.Share;

public abstract class EntityShare
{
    [NotMapped]
    public abstract string EntityIdAsString { get; }

    [NotMapped]
    public abstract AccessRuleResourceType AccessRuleResourceType { get; }
    
    public required string SharedBy { get; set; }
    
    public required string SharedTo { get; set; }
    
    public required AccessRole Role { get; set; }

    public Guid Id { get; protected set; } = Guid.NewGuid();

    /// <summary>
    /// It defaults to the UTC creation time but, unlike Id, can be reassigned.
    /// </summary>
    public DateTime SharedAt { get; set; } = DateTime.UtcNow;
}
