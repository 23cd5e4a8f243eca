/*
 * Base entity types with a key Id and an unmapped list of pending domain events; the Guid variant
 * gets its Id from MassTransit NewId on construction.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MassTransit;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.Common.Entities;

public abstract class BaseEntity : BaseEntity<Guid>
{
    protected BaseEntity()
    {
        // NewId produces time-ordered identifiers, unlike random Guid.NewGuid values.
        Id = NewId.Next().ToGuid();
    }
}

public abstract class BaseEntity<TId> : IEntity<TId>
{
    [Key]
    public TId Id { get; set; } = default!;

    [NotMapped]
    public List<DomainEvent> DomainEvents { get; } = [];
}
