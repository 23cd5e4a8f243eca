/*
 * Positional command record carrying nullable style values for one node; only LabelPlacement
 * defaults to null, so only it may be omitted.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record UpdateNodeStyleMapCommand(
    Guid NodeId,
    string? TextColor,
    string? FillColor,
    bool? BorderDashed,
    string? BorderColor,
    int? FontSize,
    bool? FontBold,
    bool? FontItalic,
    bool? FontUnderline,
    bool? FontStrikethrough,
    LabelPlacementType? LabelPlacement = null
) : BaseMapCommand;
