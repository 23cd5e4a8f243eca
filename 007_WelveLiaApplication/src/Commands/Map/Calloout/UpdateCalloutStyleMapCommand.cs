/*
 * A record with a callout ID and optional style values: text color, font size and four font flags.
 */
namespace WelveLia.Application.Commands.Map.Calloout;

/// <summary>
/// Every style field is nullable, so a caller can give some values and leave others null. The
/// record itself does not decide what null means.
/// </summary>
public sealed record UpdateCalloutStyleMapCommand(Guid  CalloutId,
                                                  string? TextColor,
                                                  int?    FontSize,
                                                  bool?   FontBold,
                                                  bool?   FontItalic,
                                                  bool?   FontUnderline,
                                                  bool?   FontStrikethrough) : BaseMapCommand;
