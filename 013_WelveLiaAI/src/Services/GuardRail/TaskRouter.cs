using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;


namespace WelveLia.AI.Services.GuardRail;

/// <summary>
/// Маршрутизатор задач по уровню модели.
/// Определяет, какую модель использовать для обработки каждого типа задачи.
/// </summary>
public sealed class TaskRouter : ITaskRouter
{
    /// <summary>
    /// Value is read on every call. Task types missing from Routes get Medium rather than failing.
    /// </summary>
    private readonly IOptions<TaskRoutingConfig> _config;

    public TaskRouter(IOptions<TaskRoutingConfig> config)
    {
        _config = config;
    }

    /// <inheritdoc />
    public ModelTier GetModelTier(string taskType) =>
        _config.Value.Routes.GetValueOrDefault(
            taskType, ModelTier.Medium); // по умолчанию — Medium для неизвестных задач
}
