/*
 * An audit contract with creator and modifier ids and times, where the creation time is read-only.
 */
namespace WelveLia.Domain.Common.Interfaces;

public interface IAuditableEntity
{
    Guid CreatedBy { get; set; }

    DateTime CreatedOn { get; }

    Guid LastModifiedBy { get; set; }

    DateTime? LastModifiedOn { get; set; }
}
