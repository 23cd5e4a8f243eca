using Microsoft.Extensions.AI;

namespace WelveLia.TaskMining.Orchestration;

// Клиенты ИИ, собранные один раз на цикл обучения или применения.
public sealed class TaskMiningAiClients : IDisposable
{
    public TaskMiningAiClients(
        string embedderModel,
        IEmbeddingGenerator<string, Embedding<float>> embedder,
        IChatClient? chat)
    {
        EmbedderModel = embedderModel;
        Embedder = embedder;
        Chat = chat;
    }

    public string EmbedderModel { get; }

    public IEmbeddingGenerator<string, Embedding<float>> Embedder { get; }

    // Чат-клиент есть только при обучении (нейминг кластеров).
    public IChatClient? Chat { get; }

    /// <summary>
    /// Disposes both clients passed in, so the caller must not use them afterwards. Chat may be
    /// null.
    /// </summary>
    public void Dispose()
    {
        Chat?.Dispose();
        Embedder.Dispose();
    }
}
