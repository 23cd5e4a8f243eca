/*
 * Holds what a map shown through an external link needs: display settings, enabled flag, parent
 * map id and map data.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.ViewModels.Map;

namespace WelveLia.ViewModels.ExternalLinks;

public class ExternalLinkDataViewModel
{
    public DisplaySettingsViewModel DisplaySettings { get; set; } = null!;

    public bool IsEnabled { get; set; }

    public Guid ParentMapId { get; set; }

    public MapDto MapModel { get; set; } = null!;
}
