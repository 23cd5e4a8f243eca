using Mapster;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Services.AiAssistant.MapApply;

public interface IAiMapApplyService
{
    /// <summary>
    /// Применяет подтверждённый пользователем пакет как полноценные команды карты в draft-ветви. Write
    /// выполняется под блокировкой карты. Исключения из домена
    /// (<c>DomainException</c>, <c>MapValidationException</c>) и AI (<see cref="AiMapApplyException"/>)
    /// доносятся до API через сквозной фильтр исключений — здесь они не перехватываются.
    /// Неожиданные сбои (БД, сериализация) пробрасываются.
    /// </summary>
    /// <exception cref="AccessValidationException">Нет прав редактировать карту.</exception>
    /// <exception cref="AiMapApplyException">Ветвь не редактируема, версия устарела или итог не проходит валидацию.</exception>
    Task<AiMapApplyResult> ApplyAsync(
        UserDto user,
        Guid mapId,
        Guid branchId,
        ApplyAiMapRequest request,
        CancellationToken ct
    );
}

/// <summary>
/// Применение проверенного AI-пакета к карте через штатный write-путь карты (<c>IMapApplicationService</c>).
/// Права, блокировка, пакет команд и история версий выполняются так же, как для ручного редактирования.
/// </summary>
public sealed class AiMapApplyService(
    IMapApplicationService mapApplicationService,
    IMapPermissionsService mapPermissionsService,
    IDateTimeProvider dateTimeProvider,
    ILogger<AiMapApplyService> logger
) : IAiMapApplyService
{
    public async Task<AiMapApplyResult> ApplyAsync(
        UserDto user,
        Guid mapId,
        Guid branchId,
        ApplyAiMapRequest request,
        CancellationToken ct
    )
    {
        // Rejects on rights or branch state before the batch call, so the map is not loaded for a
        // request that cannot apply.
        await EnsureCanvasEditableAsync(user, mapId, branchId, ct);

        // Generated once so every command in the batch and the returned result share the same
        // action id and timestamp.
        var actionId = Guid.NewGuid();
        var serverTimestamp = dateTimeProvider.UtcNowOffset.ToUnixTimeMilliseconds();
        // Assigned inside the callback and read after the await to return the generated ids.
        AiMapBuildResult? built = null;
        var (version, operationId) = await mapApplicationService.ApplyBatchChangesToDraftAsync(
            user,
            mapId,
            branchId,
            // Builder работает по снимку карты, который штатный путь грузит ВНУТРИ блокировки: версия не
            // устаревает между чтением и записью.
            map =>
            {
                // A null ExpectedVersion skips the check and applies to whatever version is
                // current. The comparison uses the snapshot loaded inside the lock, so a mismatch
                // here is a real conflict, not a stale read.
                if (request.ExpectedVersion is { } expectedVersion && expectedVersion != map.Version)
                    throw new AiMapApplyException(AiMapApplyRejection.VersionConflict);

                // Validation against the map's notation throws before Build runs, so no commands
                // are produced for a rejected request.
                var validationErrors = AiMapCommandsBuilder.Validate(request, map.Notation);
                if (validationErrors.Count > 0)
                    throw new AiMapApplyException(AiMapApplyRejection.InvalidMap, validationErrors);

                built = AiMapCommandsBuilder.Build(
                    request,
                    ContentBounds.OfMap(map),
                    actionId,
                    serverTimestamp
                );
                return [.. built.Commands];
            },
            useHotLayer: true,
            ct
        );

        if (built is null) // builder не вызван — в норме ветка недостижима
            throw new InvalidOperationException("AI map commands were not built during batch apply.");

        // Reached only on success; rejections thrown inside the callback skip this log line.
        logger.LogInformation(
            "AI map applied: User {UserId}, Map {MapId}, Branch {BranchId}, Session {SessionId}, Message {MessageId}, Action {ActionId}, Operation {OperationId}, Nodes {NodeCount}, Connectors {ConnectorCount}, Version {Version}",
            user.Id,
            mapId,
            branchId,
            request.SessionId,
            request.MessageId,
            actionId,
            operationId,
            built.NodeIds.Count,
            built.ConnectorIds.Count,
            version
        );

        return new AiMapApplyResult
        {
            ActionId = actionId,
            Version = version,
            Commands = built.Commands,
            NodeIds = built.NodeIds,
            ConnectorIds = built.ConnectorIds,
        };
    }

    /// <summary>Права и состояние ветви без загрузки карты: отказы записываются в лог и бросают по контракту.</summary>
    private async Task EnsureCanvasEditableAsync(
        UserDto user,
        Guid mapId,
        Guid branchId,
        CancellationToken ct
    )
    {
        var permissions = await mapPermissionsService.ComputePermissionsAsync(
            mapId,
            branchId,
            user,
            ct
        );
        // A missing role and a role without the Editor flag both fail as access errors, kept apart
        // from AiMapApplyException rejections.
        if (permissions.UserRole is not { } userRole || !userRole.HasFlag(AccessRole.Editor))
            throw new AccessValidationException();
        if (permissions.CanEditCanvas) return;

        // Arm order decides the reason: a non-draft branch is reported before a non-latest one,
        // and ApprovalNotInEditing covers every remaining case where both flags are true.
        var rejection = permissions switch
        {
            { IsDraftBranch: false } => AiMapApplyRejection.DraftRequired,
            { IsLatestDraftBranch: false } => AiMapApplyRejection.NotLatestDraft,
            _ => AiMapApplyRejection.ApprovalNotInEditing,
        };
        logger.LogInformation(
            "AI map apply rejected: User {UserId}, Map {MapId}, Branch {BranchId}, Reason {Reason}",
            user.Id,
            mapId,
            branchId,
            rejection
        );
        throw new AiMapApplyException(rejection);
    }
}

/// <summary>Внутренний результат сборки: команды и сгенерированные id для последующих операций.</summary>
internal sealed record AiMapBuildResult(
    IReadOnlyList<BaseMapCommand> Commands,
    IReadOnlyList<Guid> NodeIds,
    IReadOnlyList<Guid> ConnectorIds
);
