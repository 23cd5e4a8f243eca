/*
 * Runs the task-mining engine in process for two operations, training and applying a trained
 * model. Training opens AI clients that must include a chat client, bundles them with the vector
 * store and passes a request to EngineTrainer. Applying first rejects a model with changed parse
 * or tokenize versions, then one whose recorded embedder differs from the current one, and only
 * then calls DayApplier. The clients exist for one call and are disposed when it returns.
 */
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Running;
using WelveLia.TaskMining.Engine.Apply;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Orchestration;

// Запускает C#-движок обучения и применения вместо Python-процесса.
public sealed class CSharpEngineRunner
{
    /// <summary>
    /// Factory for AI clients; each TrainAsync or ApplyAsync call creates and disposes its own set.
    /// </summary>
    private readonly ITaskMiningAiClients _clients;

    public CSharpEngineRunner(ITaskMiningAiClients clients)
    {
        _clients = clients;
    }

    public async Task<TrainingResult> TrainAsync(
        IEventSource events,
        IVectorStore store,
        IReadOnlyDictionary<long, string> departments,
        EngineSettings settings,
        string debugDirectory,
        IRunProgress progress,
        CancellationToken cancellationToken)
    {
        // Обучение подключает модель именования кластеров.
        using var ai = await _clients.CreateAsync(true, cancellationToken);
        // A missing chat client stops training here, before any engine work or store access.
        var chat = ai.Chat ?? throw new InvalidOperationException("Клиент нейминга не создан.");
        var dependencies = new TrainingDependencies(store, ai.Embedder, chat);
        var request = new TrainingRequest(events, departments, settings, ai.EmbedderModel, debugDirectory);
        return await EngineTrainer.TrainAsync(request, dependencies, progress, cancellationToken);
    }

    public async Task<AppliedDay> ApplyAsync(
        EngineModel model,
        IEventSource events,
        IVectorStore store,
        IReadOnlyDictionary<long, string> departments,
        IReadOnlyDictionary<string, int> cache,
        CancellationToken cancellationToken)
    {
        // Применение делаем только к совместимой модели.
        EnsureCompatible(model);
        using var ai = await _clients.CreateAsync(false, cancellationToken);
        // Compares the current embedder with the one stored in the model; a mismatch means stored
        // vectors no longer fit and the model must be retrained.
        if (!TaskMiningOrchestrationService.IsEmbedderCompatible(ai.EmbedderModel, model.EmbedderModel))
        {
            throw new ModelIncompatibleException("Эмбеддер изменился после обучения, нужно переобучение.");
        }

        return await DayApplier.ApplyAsync(
            model, events, departments, cache, store, ai.Embedder, cancellationToken);
    }

    // Проверяет совместимость версий модели; иначе просим переобучить.
    public static void EnsureCompatible(EngineModel model)
    {
        // Versions must equal the string "1" exactly; any other value, null included, throws.
        if (model.PreprocessVersion != "1" ||
            model.TokenizeVersion != "1")
        {
            throw new ModelIncompatibleException(
                "Версия разбора или токенизации модели изменилась, нужно переобучение.");
        }
    }
}
