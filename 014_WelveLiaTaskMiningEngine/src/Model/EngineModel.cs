/*
 * Assembles the engine's model record from the clustering table, letter centroids, mined
 * operations and process catalog, plus settings taken from training. ModelSettings.FromTraining
 * gathers the embedder identity and the segmentation parameters first. ModelBuilder.Build then
 * checks every centroid against the embedder dimension before deriving letters, the key index,
 * operations and processes into one EngineModel.
 */
using WelveLia.TaskMining.Engine.Letters;

namespace WelveLia.TaskMining.Engine.Model;

/// <summary>
/// Model artefact: stage versions, embedder identity, the letters with their centroids, the keyed letter index,
/// the operations with their variant sequences, the processes and the process segmentation parameters.
/// </summary>
public sealed record EngineModel(
    string ModelVersion,
    string PreprocessVersion,
    string TokenizeVersion,
    string EmbedderModel,
    int EmbedderDimension,
    int EmbedBatchSize,
    IReadOnlyList<ModelLetter> Letters,
    IReadOnlyDictionary<int, double[]> Centroids,
    IReadOnlyDictionary<string, IReadOnlyList<int>> LettersByKey,
    IReadOnlyList<ModelOperation> Operations,
    IReadOnlyList<ModelProcess> Processes,
    double ProcessGapSeconds,
    int ProcessMaxForeign,
    int ProcessMinOperations,
    IReadOnlyList<string> ExcludedProcessNames);

/// <summary>
/// Model-stage settings: the embedder identity and the process segmentation parameters carried into the model.
/// </summary>
public sealed record ModelSettings(
    string EmbedderModel,
    int EmbedderDimension,
    int EmbedBatchSize,
    double ProcessGapSeconds,
    int ProcessMaxForeign,
    int ProcessMinOperations,
    IReadOnlyList<string> ExcludedProcessNames)
{
    /// <summary>
    /// Renames training fields into model terms: GTimeSeconds becomes ProcessGapSeconds and
    /// MinEpisodeOps becomes ProcessMinOperations. The excluded process names are materialised into
    /// a list.
    /// </summary>
    public static ModelSettings FromTraining(string embedderModel, int embedderDimension,
        WelveLia.TaskMining.Engine.Alphabet.AlphabetSettings alphabet, Processes.ProcessSettings processes) =>
        new(embedderModel, embedderDimension, alphabet.EmbedBatchSize, processes.GTimeSeconds,
            processes.MaxForeign, processes.MinEpisodeOps, alphabet.ExcludeProcessNames.ToList());
}

/// <summary>
/// Builds the <see cref="EngineModel"/> record from the stage products.
/// </summary>
public static class ModelBuilder
{
    /// <summary>
    /// Throws ArgumentException before building anything if any centroid length differs from
    /// settings.EmbedderDimension.
    /// </summary>
    public static EngineModel Build(Alphabet.AlphabetTable clusterStage, Alphabet.LetterCentroids centroids,
        IReadOnlyList<WelveLia.TaskMining.Engine.Operations.Operation> operations,
        Processes.ProcessCatalog catalog, ModelSettings settings)
    {
        // Centroids are visited in ascending cluster id, so the lowest mismatching id is the one
        // reported.
        foreach (var (clusterId, vector) in centroids.Centroids.OrderBy(entry => entry.Key))
            if (vector.Length != settings.EmbedderDimension)
                throw new ArgumentException($"центроид буквы {clusterId} длины {vector.Length}, а размерность эмбеддера {settings.EmbedderDimension}: " +
                    "размерность модели обязана быть длиной векторов обучения", nameof(settings));

        // Letters flagged mute on any row of the cluster table.
        var muteLetters = clusterStage.Rows.Where(row => row.IsMute).Select(row => row.ClusterId).ToHashSet();
        // The letter set is the union of the centroid keys and the non-negative row cluster ids,
        // deduplicated and ascending. For example, centroid keys {2, 0} and row ids {0, -1, 3}
        // give letters 0, 2 and 3. Negative ids are filtered only from rows, not from centroid
        // keys.
        var letters = centroids.Centroids.Keys.Concat(clusterStage.Rows.Select(row => row.ClusterId).Where(clusterId => clusterId >= 0))
            .Distinct()
            .Order()
            .Select(clusterId => new ModelLetter(clusterId, muteLetters.Contains(clusterId)))
            .ToList();
        // Every row's (LetterKey, ClusterId) pair is passed in without filtering here.
        var lettersByKey = KeyedLetters.FromRows(clusterStage.Rows.Select(row => (row.LetterKey, row.ClusterId))).LettersByKey;
        // Operations keep their input order, and only the first item of each variant tuple is
        // stored.
        var modelOperations = operations.Select(operation => new ModelOperation(
            operation.LocalId,
            operation.Department,
            operation.Sequence,
            operation.VariantSequences.Select(variant => variant.Item1).ToList())).ToList();
        // Processes are ordered by LocalId, with core and member ids sorted ascending.
        var processes = catalog.Processes.OrderBy(process => process.LocalId)
            .Select(process => new ModelProcess(
                process.LocalId,
                process.CoreLocalIds.Order().ToArray(),
                process.MemberLocalIds.Order().ToArray()))
            .ToList();
        // Version strings are fixed constants, and the centroid dictionary is stored as given.
        return new EngineModel(
            ModelVersion: "1.0",
            PreprocessVersion: "1",
            TokenizeVersion: "1",
            EmbedderModel: settings.EmbedderModel,
            EmbedderDimension: settings.EmbedderDimension,
            EmbedBatchSize: settings.EmbedBatchSize,
            Letters: letters,
            Centroids: centroids.Centroids,
            LettersByKey: lettersByKey,
            Operations: modelOperations,
            Processes: processes,
            ProcessGapSeconds: settings.ProcessGapSeconds,
            ProcessMaxForeign: settings.ProcessMaxForeign,
            ProcessMinOperations: settings.ProcessMinOperations,
            ExcludedProcessNames: settings.ExcludedProcessNames);
    }
}
