/*
 * A base type for entities with creator, modifier and soft-deletion fields; the non-generic form
 * fixes the key type to Guid. The constructor stamps the creation and last-modified times with the
 * current UTC time.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.Common.Entities;

public abstract class AuditableEntity : AuditableEntity<Guid>
{}

public abstract class AuditableEntity<T> : BaseEntity<T>, IAuditableEntity, ISoftDelete
{
    public Guid CreatedBy { get; set; }

    /// <summary>
    /// The private setter means only this class assigns it, and here only the constructor does.
    /// </summary>
    public DateTime CreatedOn { get; private set; }

    public Guid LastModifiedBy { get; set; }

    public DateTime? LastModifiedOn { get; set; }

    public DateTime? DeletedOn { get; set; }

    public Guid? DeletedBy { get; set; }

    public Guid? CreationId { get; set; }

    protected AuditableEntity() : base()
    {
        CreatedOn = DateTime.UtcNow;
        LastModifiedOn = DateTime.UtcNow;
    }
}
