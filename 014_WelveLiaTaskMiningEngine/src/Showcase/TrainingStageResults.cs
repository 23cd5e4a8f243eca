using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Processes;
using WelveLia.TaskMining.Engine.Time;

namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>
/// Holds the result of every training stage.
/// </summary>
internal sealed record TrainingStageResults(
    TokenizedLog Log,
    AlphabetTable Alphabet,
    IReadOnlyDictionary<int, string> LetterNames,
    IReadOnlyList<Operation> Operations,
    IReadOnlyDictionary<int, string> OperationNames,
    TimeAttributionResult Time,
    ProcessCatalog Catalog,
    IReadOnlyDictionary<int, string> ProcessNames,
    IReadOnlyDictionary<int, string> ThemeNames);
