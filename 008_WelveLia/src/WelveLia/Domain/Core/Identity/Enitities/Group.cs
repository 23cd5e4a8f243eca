namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>A user group (table BusinessKit.Groups).</summary>
public class Group
{
    public int Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string? ActiveDirectorySid { get; set; }
}
