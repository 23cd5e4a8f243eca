/*
 * A resource contract with a [Key] Id of type TId and a creator Guid.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.Common.Interfaces;

public interface IResource<TId, TOwnerId>
{
    [Key]
    TId Id { get; set; }
    
    Guid CreatedBy { get; set; }
}
