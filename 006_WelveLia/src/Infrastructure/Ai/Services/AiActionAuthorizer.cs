using Microsoft.Extensions.Logging;
using WelveLia.AI.Services;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Shared.Constants;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Серверная реализация проверки полномочий AI-агента.
///
/// Живёт в Infrastructure вместе с остальными AI-сервисами: зависит только от
/// порт-интерфейсов Application (<see cref="IAccessEvaluationService"/>) и доменных
/// DTO (<see cref="UserDto"/>) — без ссылки на Web-слой, по образцу
/// <see cref="AiSessionUserResolver"/>.
/// </summary>
/// <remarks>
/// Каждое действие сверяется с ключом доступа через единый механизм
/// <see cref="IAccessEvaluationService.IsAllowedAction"/> — тот же, что использует UI.
/// Запрещённое действие агенту НЕЛЬЗЯ пробросить UI-обходом: отказ формируется здесь,
/// на серверной границе вызова домена ИИ.
/// </remarks>
public sealed class AiActionAuthorizer : IAiActionAuthorizer
{
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IAiSessionUserResolver _userResolver;
    private readonly ILogger<AiActionAuthorizer> _logger;

    /// <summary>Защищённые действия и ключ доступа, под которым они сверяются.</summary>
    /// <remarks>
    /// Ключи доступа берутся из <c>AccessRulesConstants.PermissionsKeys</c>.
    /// Сборка ключа через <c>PermissionKeysHelper.GenerateKey</c> исключает опечатки
    /// в строковых ключах прав доступа.
    /// </remarks>
    private static readonly IReadOnlyDictionary<AiProtectedAction, ProtectedActionInfo> ActionInfo =
        new Dictionary<AiProtectedAction, ProtectedActionInfo>
        {
            [AiProtectedAction.ManageLevelsAndNotations] = new(
                "управление уровнями и нотациями",
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey),

            // Шаблоны свойств сверяются с правом редактирования шаблонов свойств.
            [AiProtectedAction.ManagePropertyTemplates] = new(
                "управление шаблонами свойств",
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey),

            // Директивы мониторинга — в составе модуля ИИ.
            [AiProtectedAction.ManageMonitoringDirectives] = new(
                "управление директивами мониторинга",
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey),

            // Конфигурация OCPM — под модулем ИИ.
            [AiProtectedAction.ManageOcpmConfiguration] = new(
                "настройку конфигурации OCPM",
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey),

            // Подключения к EVVIVIO Оператору — модуль ИИ.
            [AiProtectedAction.ManageEvvivioConnections] = new(
                "управление подключениями к EVVIVIO Оператору",
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey),
            [AiProtectedAction.ManageOperatorConnections] = new(
                "управление подключениями к EVVIVIO Оператору",
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey),

            // Загрузка выполнений бизнес-процессов (event log) во внутреннюю модель BusinessProcess.
            [AiProtectedAction.ManageProcessExecutionLoad] = new(
                "загрузку event log в BusinessProcess",
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey),
        };

    public AiActionAuthorizer(
        IAccessEvaluationService accessEvaluationService,
        IAiSessionUserResolver userResolver,
        ILogger<AiActionAuthorizer> logger)
    {
        _accessEvaluationService = accessEvaluationService;
        _userResolver = userResolver;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string?> CheckAsync(AiProtectedAction action, CancellationToken cancellationToken = default)
    {
        // An action with no entry in ActionInfo throws instead of returning a refusal. A new
        // AiProtectedAction value without a mapping here fails on its first check.
        if (!ActionInfo.TryGetValue(action, out var info))
        {
            throw new ArgumentOutOfRangeException(nameof(action), action, "Неизвестное защищённое действие AI-агента.");
        }

        // Пользователя разрешаем внутри проверки: если личность пользователя не определена,
        // возвращается явный отказ с сообщением, а не необработанный сбой.
        UserDto user;

        // Only an InvalidOperationException from the resolver becomes a refusal message. Any other
        // exception reaches the caller.
        try
        {
            user = _userResolver.GetCurrentUser();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "AI-авторизация: не удалось определить пользователя сессии");

            // The resolver's message is appended so the agent can tell the user why identity could
            // not be confirmed.
            return "❌ Не удалось подтвердить права доступа: " + ex.Message;
        }

        var permissionKey = PermissionKeysHelper.GenerateKey(info.Permission);
        var allowed = await _accessEvaluationService.IsAllowedAction(user, permissionKey, cancellationToken);

        // A null result means the action is allowed. Any non-null string is the refusal text for
        // the user, and EnsureAllowedAsync relies on this.
        if (allowed) return null;

        // Denials are logged with the user, role, action and key, so a refusal can be traced to
        // the permission rule that caused it.
        _logger.LogWarning(
            "AI-авторизация: пользователю {UserId} (роль {Role}) отказано в действии «{Action}» (ключ {PermissionKey})",
            user.Id, user.Role, action, permissionKey);

        return $"❌ Недостаточно прав на {info.Description}. " +
               $"Это действие ограничено правилами безопасности — обратитесь к администратору.";
    }

    /// <inheritdoc />
    public async Task EnsureAllowedAsync(AiProtectedAction action, CancellationToken cancellationToken = default)
    {
        // This runs the same check as CheckAsync. A refusal becomes an AiAccessDeniedException
        // carrying the same text, for callers that must stop rather than pass a message back.
        var refusal = await CheckAsync(action, cancellationToken);

        if (refusal is not null)
        {
            throw new AiAccessDeniedException(refusal);
        }
    }

    /// <summary>
    /// Description is spliced into the refusal sentence after "на", so entries are worded to follow
    /// it, e.g. "настройку конфигурации OCPM".
    /// </summary>
    private sealed record ProtectedActionInfo(string Description, CreatePermission Permission);
}
