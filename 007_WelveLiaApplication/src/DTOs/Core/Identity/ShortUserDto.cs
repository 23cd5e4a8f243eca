/*
 * Minimal user view: id, user name and display name, all strings.
 */
namespace WelveLia.Application.DTOs.Core.Identity;

public class ShortUserDto
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string DisplayName { get; set; }
}
