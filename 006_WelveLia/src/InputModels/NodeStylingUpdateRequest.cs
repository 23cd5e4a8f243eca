/*
 * Style changes for one node, identified by Id and Version, exposing Id as its resource id.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.InputModels;

public class NodeStylingUpdateRequest : IResourceRequest
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public string? TextColor { get; set; }

    public string? FillColor { get; set; }

    public bool BorderDashed { get; set; }

    public string? BorderColor { get; set; }

    public int FontSize { get; set; }

    public bool FontBold { get; set; }

    public bool FontItalic { get; set; }

    public bool FontUnderline { get; set; }

    public bool FontStrikethrough { get; set; }

    /// <summary>
    /// Unlike the nullable colors, the booleans and FontSize arrive as false or 0 when omitted, so
    /// their absence cannot be seen.
    /// </summary>
    public List<string>? FieldsToChange { get; set; }

    public string GetResourceId() => Id.ToString();
}
