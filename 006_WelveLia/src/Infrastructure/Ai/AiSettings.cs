namespace WelveLia.Infrastructure.Ai;

/// <summary>The "Ai" configuration section as AddAi binds it.</summary>
public sealed class AiSettings
{
    public MemorySettings? Memory { get; set; }
}

/// <summary>"Ai:Memory" (or "Memory"): the vector memory's settings.</summary>
public sealed class MemorySettings
{
    public MemoryOptions? Options { get; set; }
}

public sealed class MemoryOptions
{
    public MemoryEmbeddingOptions Embedding { get; set; } = new();
}

public sealed class MemoryEmbeddingOptions
{
    /// <summary>Model name sent to the embeddings endpoint; empty lets the provider pick its default.</summary>
    public string? Model { get; set; }
}

/// <summary>Embeddings endpoint settings (TEI, OpenAI-compatible /v1/embeddings).</summary>
public sealed class EmbeddingsSettings
{
    public string? TeiEndpoint { get; set; }
}

public sealed class CompletionSettings
{
    public string? Provider { get; set; }
    public string? Endpoint { get; set; }
    public string? ModelId { get; set; }
    public string? ApiKey { get; set; }
    public int? MaxOutputTokens { get; set; }
}

public sealed class EmbeddingSettings
{
    public string? Provider { get; set; }
    public string? Endpoint { get; set; }
    public string? ModelId { get; set; }
    public string? ApiKey { get; set; }
}

/// <summary>The AI assistant's settings as the settings API shows them.</summary>
public sealed class AiAssistantSettings
{
    public bool Enabled { get; set; }
    public CompletionSettings Completion { get; set; } = new();
    public EmbeddingSettings Embedding { get; set; } = new();
}
