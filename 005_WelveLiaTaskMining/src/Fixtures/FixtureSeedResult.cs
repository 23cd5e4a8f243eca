namespace WelveLia.TaskMining.Fixtures;

/// <summary>
/// Итог заливки фикстуры: запуск и число засеянных записей по видам.
/// </summary>
public record FixtureSeedResult(
    int RunId,
    int Recorders,
    int Traces,
    int Operations,
    int Processes,
    int Clusters);
