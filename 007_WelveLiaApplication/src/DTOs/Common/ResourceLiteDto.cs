namespace WelveLia.Application.DTOs.Common;

/// <summary>A resource named by its id and name.</summary>
public class ResourceLiteDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}
