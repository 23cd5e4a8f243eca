using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Авто-сборка BPMN-модели из Lens-кластеров.
/// </summary>
public interface IAutoBpmnFromLensService
{
    /// <summary>
    /// Собрать модель на основе Lens-кластеров.
    /// </summary>
    /// <param name="businessProcessId">
    /// Корневой процесс дерева (категория/бизнес-процесс), в котором создаётся новая карта BPMN.
    /// </param>
    /// <param name="objectType">Тип объекта.</param>
    /// <param name="noiseThreshold">Порог шума для фильтрации кластеров.</param>
    /// <param name="user">Текущий пользователь — для авторских полей EventSourcing-команд.</param>
    /// <param name="shortUser">Короткая форма пользователя для SignalR-событий о создании карт.</param>
    Task<AutoBpmnResult> GenerateAsync(
        Guid businessProcessId,
        string objectType,
        double noiseThreshold,
        UserDto user,
        ShortUserDto shortUser,
        CancellationToken cancellationToken = default);
}
