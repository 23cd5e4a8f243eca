/*
 * Immutable positional record holding a notation element's visual styles: size, colors, border and
 * font flags, all required positionally.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record StylesDTO(
    Guid Id,
    int Width, 
    int Height,
    string TextColor,
    string FillColor,
    string BorderColor,
    string BorderType,
    bool BorderDashed,
    int FontSize,
    bool FontBold,
    bool FontItalic,
    bool FontUnderline,
    bool FontStrikethrough
);
