namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;

/// <summary>
/// A file attached to a property value; Alias, when set, is shown instead of Name.
/// </summary>
public class FileEntityViewModel
{
    public string? Name { get; set; }
    public string? Alias { get; set; }
}
