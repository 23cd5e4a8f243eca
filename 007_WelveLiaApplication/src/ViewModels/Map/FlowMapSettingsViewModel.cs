namespace WelveLia.ViewModels.Map;

/// <summary>Display settings of a map: paper, notation and layout.</summary>
public class FlowMapSettingsViewModel
{
    public bool PaperEnabled { get; set; }
    public int CurrentNotationId { get; set; }
    public int PaperType { get; set; }
    public int LayoutType { get; set; }
}
