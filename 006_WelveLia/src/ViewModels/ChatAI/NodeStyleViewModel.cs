/*
 * Node style that implements INodeStyle. Its colour defaults are CSS var() references to theme
 * variables, and the font size defaults to 14.
 */
using WelveLia.Shared.Interfaces;

namespace WelveLia.ViewModels.ChatAI;

public class NodeStyleViewModel : INodeStyle
{
    public string TextColor { get; set; } = "var(--fg-gray-primary)";
    public string FillColor { get; set; } = "var(--bg-accent)";
    public string BorderColor { get; set; } = "var(--fg-gray-primary)";
    public bool BorderDashed { get; set; }
    public int FontSize { get; set; } = 14;
}
