using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;

namespace WelveLia.ViewModels.Map;

/// <summary>The display value of one property template on a node or connector of the canvas.</summary>
public class CanvasPropertyValueDto
{
    public Guid NodeId { get; set; }
    public int PropertyTemplateId { get; set; }
    public string? Value { get; set; }
    public bool IsInherited { get; set; }
    public List<FileEntityViewModel>? FileEntities { get; set; }
}
