/*
 * Names a connector and its label, font, line and edge styling. Every style argument is nullable,
 * so any of them may be passed as null.
 */
namespace WelveLia.Application.Commands.Map.Connectors;

public sealed record UpdateConnectorStyleMapCommand(
    Guid ConnectorId,
    string? Color,
    int? FontSize,
    bool? FontBold,
    bool? FontItalic,
    bool? FontUnderline,
    bool? FontStrikethrough,
    double? LabelPosition,
    string? EdgeType,
    string? LabelBackgroundColor,
    string? LabelBorderColor,
    bool? LabelBorderVisible,
    string? LineColor) : BaseMapCommand;
