/*
 * Sealed, value-equal record pairing a warning's Number text with its Title.
 */
namespace WelveLia.ViewModels.Map.Export;

public sealed record MapWarningEntry(string Number, string Title);
