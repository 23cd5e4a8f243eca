using FluentValidation;
using WelveLia.Application.Commands.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Services.AiAssistant.MapApply;

/// <summary>
/// Дуга — входной контракт. <see cref="SourceId"/>/<see cref="TargetId"/> ссылаются на <see cref="AiMapNodeInput.Id"/>,
/// не на id созданных вершин. Стрелки и вейпоинты приходят от LLM.
/// </summary>
public sealed record AiMapConnectorInput
{
    public required string Id { get; init; }
    public required string SourceId { get; init; }
    public required string TargetId { get; init; }

    /// <summary>Тип дуги; <c>null</c> — тип по умолчанию, законный для каждой нотации.</summary>
    public ConnectionType? Type { get; init; }

    public string? Label { get; init; }

    public ConnectorAnchor? SourceAnchor { get; init; }

    public ConnectorAnchor? TargetAnchor { get; init; }

    public IReadOnlyList<AiMapWaypointInput> Waypoints { get; init; }
}

/// <summary>
/// Точка перелома дуги — входной DTO.
/// </summary>
public sealed record AiMapWaypointInput(double X, double Y);

/// <summary>Результат применения — id созданных элементов для последующих запросов к карте.</summary>
public sealed record AiMapApplyResult
{
    /// <summary>Идентификатор операции применения — общий для всех команд и операций пакета.</summary>
    public required Guid ActionId { get; init; }

    /// <summary>Свежая версия draft-ветви; клиент подтягивает её через штатный цикл.</summary>
    public required long Version { get; init; }

    /// <summary>Применённые команды — историю вносит штатный контракт карты.</summary>
    public required IReadOnlyList<BaseMapCommand> Commands { get; init; }

    /// <summary>
    /// Server-generated ids of the created nodes, not the AiMapNodeInput.Id strings sent in the
    /// request.
    /// </summary>
    public required IReadOnlyList<Guid> NodeIds { get; init; }

    public required IReadOnlyList<Guid> ConnectorIds { get; init; }
}

/// <summary>
/// ElementId is a string rather than a Guid because validation runs before Build generates any ids.
/// </summary>
public sealed record AiMapValidationError(AiMapValidationErrorCode Code, string? ElementId = null, string? Value = null);

/// <summary>Причина отказа до записи батча; наружу уходит через сквозной фильтр.</summary>
public sealed class AiMapApplyException(
    AiMapApplyRejection reason,
    IReadOnlyList<AiMapValidationError>? errors = null
) : Exception(reason.ToString())
{
    /// <summary>
    /// Also becomes the exception message through ToString.
    /// </summary>
    public AiMapApplyRejection Reason { get; } = reason;

    /// <summary>
    /// Never null: a missing list becomes empty, so callers may read Errors without a null check.
    /// In the shown service only InvalidMap carries errors.
    /// </summary>
    public IReadOnlyList<AiMapValidationError> Errors { get; } = errors ?? [];
}
