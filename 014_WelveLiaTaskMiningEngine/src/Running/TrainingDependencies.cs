using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// The engine's outward-facing external services — what a complete training run needs, and the
/// outermost ports of SPEC §3.1/§3.2.
/// </summary>
/// <param name="Store">The some vector store holding the context vocabulary and the input vectors (SPEC §7.4, ADR 0008).</param>
/// <param name="Embedder">The some vector provider producing the context embeddings (SPEC §7.4, ADR 0008).</param>
/// <param name="Chat">The some chat provider naming elements, operations, and processes (SPEC §12.2, §12.3), or <see langword="null"/>
/// when naming is off — the summaries then stay empty ("—").</param>
/// <remarks>
/// The run is constructed once outside this engine — DI, or a composition root when the two
/// services move to the claim (ADR 0019) — and every call passes it back. Each service is the
/// *some* (ADR 0008), provisioned per run (ADR 0011); nothing here names a vendor. Both ports are
/// plain first-party contracts (Microsoft.Extensions.AI) — no vendor type crosses them.
/// </remarks>
public sealed record TrainingDependencies(
    IVectorStore Store,
    IEmbeddingGenerator<string, Embedding<float>> Embedder,
    IChatClient? Chat);
