using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Naming;
using WelveLia.TaskMining.Engine.Quality;
using WelveLia.TaskMining.Engine.Showcase;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// The output of a complete training run: the frozen rows, the immutable model, its serialized artifact,
/// the quality report, the controls used, and the naming summaries on the same input.
/// </summary>
/// <remarks>
/// Naming summaries: one per operation table — letters, operations, processes — on the
/// same frozen rows as the quality report, so its counts agree; the letter inventory
/// training runs, the operation inventory over the operation alphabet, and the
/// process inventory over the process alphabet. The naming summaries are measured on the input
/// and are never engine-model inputs.
/// </remarks>
public sealed record TrainingResult(
    TrainingRows Rows,
    EngineModel Model,
    byte[] ModelArtifact,
    QualityReport Quality,
    ControlValues Controls,
    ClusterNamingSummary LetterNaming,
    OperationNamingSummary OperationNaming,
    ProcessNamingSummary ProcessNaming,
    EmbeddingSummary Embedding);
