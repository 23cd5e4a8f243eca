using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// The engine's outward-facing external services — what a complete training run needs, and its
/// outermost ports.
/// </summary>
/// <param name="Store">The vector store holding the context vocabulary and the input vectors.</param>
/// <param name="Embedder">The vector provider producing the context embeddings.</param>
/// <param name="Chat">The chat provider naming elements, operations, and processes, or <see langword="null"/>
/// when naming is off — the summaries then stay empty ("—").</param>
/// <remarks>
/// The run is constructed once outside this engine — DI, or a composition root when the two
/// services move to the claim — and every call passes it back. Each service is provisioned
/// per run; nothing here names a vendor. Both ports are
/// plain first-party contracts (Microsoft.Extensions.AI) — no vendor type crosses them.
/// </remarks>
public sealed record TrainingDependencies(
    IVectorStore Store,
    IEmbeddingGenerator<string, Embedding<float>> Embedder,
    IChatClient? Chat);
