namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
///   Normalized process information extracted from the selected model versions.
/// </summary>
public sealed record DescriptionFacts(
    string Language,
    string ProcessName,
    string Purpose,
    IReadOnlyList<StepNote> Steps,
    IReadOnlyList<string> Inputs,
    IReadOnlyList<string> Outputs,
    IReadOnlyList<string> Rules,
    IReadOnlyList<string> Exceptions,
    IReadOnlyList<string> KpiAndSla,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> CoveredFactIds);

/// <summary>
///   A source step together with its attached note.
/// </summary>
public sealed record StepNote(string Alias, string Note);

/// <summary>
///   Renderer input carrying the title, labels and sections of a generated description.
/// </summary>
public sealed record DescriptionDocument(
    string Language,
    string Title,
    string GeneratedLabel,
    string IncompleteWarning,
    IReadOnlyList<DescriptionSection> Sections);

/// <summary>
///   Numeric section identifiers instead of translated menu labels.
/// </summary>
public static class RegulationSections
{
    /// <summary>
    /// Values must stay contiguous from 1 so that All covers every section.
    /// </summary>
    public const int Purpose = 1, Boundaries = 2, Participants = 3, InputsOutputs = 4, Scenario = 5,
        Data = 6, Interactions = 7, Rules = 8, Exceptions = 9, KpiAndSla = 10,
        ModelRemarks = 11, Summary = 12;

    /// <summary>
    /// Enumerable.Range(1, 12) yields 1 through 12, matching the constants above. A section added
    /// after Summary stays out of All unless the count grows with it.
    /// </summary>
    public static readonly IReadOnlySet<int> All = new HashSet<int>(Enumerable.Range(1, 12));
}
