/*
 * Marks an object as carrying an optional, settable avatar URL.
 */
namespace WelveLia.Application.DTOs.Core.Identity;

public interface IHasAvatarUrl
{
  string? AvatarUrl { get; set; }
}
