using WelveLia.TaskMining.Engine.Apply;

namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>
/// Every analysis-time row a trained model needs to be Applied to a new data source
/// without re-mining: the symbol dictionary (<see cref="Letters"/>,
/// <see cref="LetterTexts"/>, <see cref="Operations"/>), the named processes
/// (<see cref="Processes"/>), the discovered Themes (<see cref="Themes"/>,
/// <see cref="ThemeOccurrences"/>), the per-trace timeline rows that let Apply
/// reconstruct episodes (<see cref="TraceTimes"/>, <see cref="TraceOperations"/>) under
/// the mined process assignment, and the resulting named timeline occurrences
/// (<see cref="EpisodeOccurrences"/>, the frozen cube's conformance-parity oracle).
/// </summary>
public sealed record TrainingRows(
    IReadOnlyList<LetterRow> Letters,
    IReadOnlyList<LetterTextsRow> LetterTexts,
    IReadOnlyList<OperationRow> Operations,
    IReadOnlyList<ProcessRow> Processes,
    IReadOnlyList<ThemeRow> Themes,
    IReadOnlyList<ThemeOccurrenceRow> ThemeOccurrences,
    IReadOnlyList<TraceTimeRow> TraceTimes,
    IReadOnlyList<TraceOperationRow> TraceOperations,
    IReadOnlyList<EpisodeOccurrenceRow> EpisodeOccurrences);
