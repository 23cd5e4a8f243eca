using System.Collections.Generic;

namespace WelveLia.Export.TipTapToDocx.StepsTable;

/// <summary>
/// Bundle the table generator pulls all its user-facing strings from. Keys live under the
/// "Export / StepsTable/..." namespace in the resource files; the issuer resolves them via
/// <see cref="Resources.ILocalizationService"/> at the appropriate UI culture and hands the
/// resolved wrapper through the export so resolution doesn't have to follow the cell out
/// into the renderer.
/// </summary>
public sealed record StepsTableLocalization(
    StepsTableStrings Strings,
    IReadOnlyDictionary<string, string> ColumnTitles);

/// <summary>
/// Cell strings the renderer composes from at table-build time - the column header titles
/// themselves live on <see cref="StepsTableLocalization.ColumnTitles"/> because there are
/// nine of those and they share a single prefix ("Export / StepsTable/Column/" + key).
/// </summary>
public sealed record StepsTableStrings(
    string IntermediateEventPrefix,
    string StartEvent,
    string LabelSeparator,
    string BoundaryEventCondition,
    string Parallel,
    string TruncationWarning);
