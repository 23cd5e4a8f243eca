/*
 * Holds connector line, font and label appearance; colours and edge type stay plain, unvalidated
 * strings.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record NotationConnectorStyleDto(
    string LineColor, string FontColor, int FontSize, bool FontBold, bool FontItalic, bool FontUnderline,
    bool FontStrikethrough, bool LabelBorderVisible, string LabelBorderColor, string LabelBackgroundColor, string EdgeType);
