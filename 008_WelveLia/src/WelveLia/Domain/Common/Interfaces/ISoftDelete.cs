/*
 * A soft-deletion contract with a nullable deletion time and the id of the user who deleted.
 */
namespace WelveLia.Domain.Common.Interfaces;

public interface ISoftDelete
{
    DateTime? DeletedOn { get; set; }

    Guid? DeletedBy { get; set; }
}
