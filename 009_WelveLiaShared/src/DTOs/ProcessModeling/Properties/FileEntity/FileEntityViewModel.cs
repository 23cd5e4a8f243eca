namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;

/// <summary>A file attached as a property value; a non-empty Alias is shown instead of Name.</summary>
public class FileEntityViewModel
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string? Extension { get; set; }
    public string? Alias { get; set; }
}
