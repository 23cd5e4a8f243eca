/*
 * Exposes management of monitoring directives and notification channels to an AI chat as callable
 * functions. AsAITools wraps each public method with AIFunctionFactory.Create, so the Description
 * attributes become the tool and parameter descriptions the model sees. Each method parses its
 * GUID argument first, then opens a fresh async scope from the injected provider, runs its guards,
 * and works against the AiDbContext resolved from that scope. Expected failures come back as
 * readable strings, not exceptions. Directives are never removed: deleting one sets Status to
 * Archived, listing filters archived ones out, and updating or toggling refuses them.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Discovery.Actions.Channels;
using WelveLia.AI.Services.Discovery.Directives;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Tools;

/// <summary>
/// Takes the root provider rather than a DbContext, so every tool call resolves its own scoped
/// services and disposes them when the call's scope ends.
/// </summary>
public class DirectiveTool(IServiceProvider serviceProvider)
{
    /// <summary>
    /// Yields nine functions, one per public tool method, enumerated lazily. Each CancellationToken
    /// parameter is bound by the function invocation and is not exposed to the model as an
    /// argument.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(CreateDirective);
        yield return AIFunctionFactory.Create(ListDirectives);
        yield return AIFunctionFactory.Create(UpdateDirective);
        yield return AIFunctionFactory.Create(ToggleDirective);
        yield return AIFunctionFactory.Create(DeleteDirective);
        yield return AIFunctionFactory.Create(GetDirectiveHistory);
        yield return AIFunctionFactory.Create(ListChannels);
        yield return AIFunctionFactory.Create(CreateChannel);
        yield return AIFunctionFactory.Create(TestChannel);
    }

    [Description("Creates a standing directive (monitoring rule) from a natural language description. The system automatically compiles it into structured conditions.")]
    public async Task<string> CreateDirective(
        [Description("Business Process ID (GUID)")] string businessProcessId,
        [Description("Natural language description of the monitoring rule, e.g. 'Watch if Payment step takes more than 2 hours'")] string description,
        [Description("Action type: Log or Notify (default: Log)")] string actionType = "Log",
        CancellationToken cancellationToken = default)
    {
        // A malformed id is rejected before any scope or database work happens.
        if (!Guid.TryParse(businessProcessId, out var bpId))
        {
            return "❌ Невалидный businessProcessId — ожидается GUID";
        }

        // The match is exact and case-sensitive, so "log" or "notify" is rejected.
        if (actionType is not ("Log" or "Notify"))
        {
            return "❌ Недопустимый actionType — допустимые значения: Log, Notify";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();

        // The license guard runs only when the permission check returns null, so a permission
        // failure short-circuits it. A non-null string from either check is the user-facing error
        // and is returned unchanged.
        var guardError = await scope.ServiceProvider
            .GetRequiredService<IAiActionAuthorizer>()
            .CheckAsync(AiProtectedAction.ManageDirectives, cancellationToken)
            ?? await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, bpId, cancellationToken);
        if (guardError != null) return guardError;

        var sp = scope.ServiceProvider;
        var compiler = sp.GetRequiredService<IDirectiveCompiler>();
        var dbContext = sp.GetRequiredService<AiDbContext>();

        // Compilation runs before anything is stored, and its result alone decides which tier the
        // new directive gets.
        var result = await compiler.CompileAsync(description, bpId, cancellationToken);

        // Uses the calling user's id when the current call context carries a parseable UserId. A
        // missing context or a non-GUID value falls back to SystemActorIds.AiSystem.
        var ownerUserId = Guid.TryParse(IntelligenceCallContext.Current?.UserId, out var uid)
            ? uid
            : SystemActorIds.AiSystem;

        PigDirective directive;
        string resultMessage;

        // Tier 1 needs both a successful compile and at least one condition. A failed compile, or
        // a successful one with null or empty conditions, falls through to Tier 2. Creation
        // therefore never fails because of compilation, unlike UpdateDirective.
        if (result.Success && result.Conditions is { Length: > 0 })
        {
            // The compiler's name and description are preferred, and the raw description is the
            // fallback. The signal defaults to "AnomaliesFound" when the compiler gives none.
            directive = new PigDirective
            {
                BusinessProcessId = bpId,
                OwnerUserId = ownerUserId,
                Name = result.Name ?? description,
                Description = result.Description ?? description,
                Tier = DirectiveTier.Tier1_Structured,
                ConditionsJson = DirectiveConditionSerializer.Serialize(result.Conditions),
                ReactsToSignal = result.ReactsToSignal ?? "AnomaliesFound",
                ActionType = actionType,
                Status = DirectiveStatus.Active,
                Source = DirectiveSource.Personal
            };

            // Each condition renders as field, operator and quoted value, joined with AND. For
            // example, Field StepName, Operator Equals and Value Payment render as StepName Equals
            // "Payment".
            var conditionsDesc = string.Join(" AND ", result.Conditions.Select(
                (DirectiveCondition condition) =>
                    $"{condition.Field} {condition.Operator} \"{condition.Value}\""));
            resultMessage = $"Directive создана (Tier 1 — structured):\r\n\"{directive.Name}\"\r\nУсловия: {conditionsDesc}";
        }
        else
        {
            // Name keeps at most the first 128 characters: a 200-character description yields a
            // 128-character Name, while Description and SemanticPrompt keep all 200.
            directive = new PigDirective
            {
                BusinessProcessId = bpId,
                OwnerUserId = ownerUserId,
                Name = description.Length > 128 ? description[..128] : description,
                Description = description,
                Tier = DirectiveTier.Tier2_Semantic,
                SemanticPrompt = description,
                ReactsToSignal = "AnomaliesFound",
                ActionType = actionType,
                Status = DirectiveStatus.Active,
                Source = DirectiveSource.Personal
            };

            resultMessage = $"Directive создана (Tier 2 — semantic, LLM будет оценивать каждый раз):\r\n\"{directive.Name}\"\r\nУсловие: {description}\r\nПосле 5 срабатываний система попробует скомпилировать в structured rules.";
        }

        // The entity is only staged here. Nothing is written until SaveChangesAsync completes.
        dbContext.PigDirectives.Add(directive);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The Id is read after saving, so it reflects the persisted row. The literal Active
        // matches the Status set in both branches.
        return $"✅ {resultMessage}\r\nДействие: {directive.ActionType}\r\nСтатус: Active\r\nID: {directive.Id}";
    }

    [Description("Lists all active and paused directives for a business process with their status and trigger statistics.")]
    public async Task<string> ListDirectives(
        [Description("Business Process ID (GUID)")] string businessProcessId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(businessProcessId, out var bpId))
        {
            return "❌ Невалидный businessProcessId — ожидается GUID";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();
        // Read-only tool, so it runs only the business-process license guard and no
        // ManageDirectives permission check.
        var guardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, bpId, cancellationToken);
        if (guardError != null) return guardError;
        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();

        // Every non-archived status is included, so paused directives appear next to active ones,
        // newest first.
        var directives = await dbContext.PigDirectives
            .Where(directive => directive.BusinessProcessId == bpId && directive.Status != DirectiveStatus.Archived)
            .OrderByDescending(directive => directive.CreatedAt)
            .ToListAsync(cancellationToken);

        if (directives.Count == 0)
        {
            return "Нет активных directives для этого бизнес-процесса.";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Directives ({directives.Count}):");

        // Numbering is 1-based for display. A directive that has never fired shows the fallback
        // word instead of a timestamp. Times are formatted as stored, with no time-zone
        // conversion.
        for (var i = 0; i < directives.Count; i++)
        {
            var directive = directives[i];
            var lastTriggered = directive.LastTriggeredAt?.ToString("yyyy-MM-dd HH:mm") ?? "никогда";
            sb.AppendLine($"{i + 1}. \"{directive.Name}\" [{directive.Status}] — сработала {directive.TimesTriggered} раз, последний: {lastTriggered}");
        }

        return sb.ToString();
    }

    [Description("Updates a directive by recompiling conditions from a new natural language description.")]
    public async Task<string> UpdateDirective(
        [Description("Directive ID (GUID)")] string directiveId,
        [Description("New natural language description of the monitoring rule")] string newDescription,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(directiveId, out var id))
        {
            return "❌ Невалидный ID directive";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();

        // Permission is checked before loading. The license guard has to wait until after the load
        // because the business process comes from the stored directive, not from the arguments.
        var guardError = await scope.ServiceProvider
            .GetRequiredService<IAiActionAuthorizer>()
            .CheckAsync(AiProtectedAction.ManageDirectives, cancellationToken);
        if (guardError != null) return guardError;

        var sp = scope.ServiceProvider;
        var dbContext = sp.GetRequiredService<AiDbContext>();
        var compiler = sp.GetRequiredService<IDirectiveCompiler>();

        // FindAsync looks up by primary key and returns a tracked entity, so the property changes
        // below are persisted by SaveChangesAsync without an explicit Update call.
        var directive = await dbContext.PigDirectives.FindAsync([id], cancellationToken);
        if (directive == null)
            return "❌ Directive не найдена";

        var directiveGuardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, directive.BusinessProcessId, cancellationToken);
        if (directiveGuardError != null) return directiveGuardError;

        if (directive.Status == DirectiveStatus.Archived)
            return "❌ Архивированная directive не может быть обновлена";

        // Unlike creation, a failed compile or an empty condition list aborts here with nothing
        // saved. Tier, SemanticPrompt, ActionType and Status are left as they were, even on
        // success.
        var compilationResult = await compiler.CompileAsync(newDescription, directive.BusinessProcessId, cancellationToken);
        if (!compilationResult.Success)
            return $"❌ Не удалось обновить directive: {compilationResult.ErrorMessage}";

        if (compilationResult.Conditions == null || compilationResult.Conditions.Length == 0)
            return "❌ Компиляция вернула пустые условия";

        directive.Name = compilationResult.Name ?? newDescription;
        directive.Description = compilationResult.Description ?? newDescription;
        directive.ConditionsJson = DirectiveConditionSerializer.Serialize(compilationResult.Conditions);
        // Keeps the existing signal when the compiler returns none, rather than resetting it to
        // the default used at creation.
        directive.ReactsToSignal = compilationResult.ReactsToSignal ?? directive.ReactsToSignal;
        // Timestamp is taken in UTC.
        directive.UpdatedAt = DateTime.UtcNow;

        await dbContext.SaveChangesAsync(cancellationToken);

        var conditionsDesc = string.Join(" AND ", compilationResult.Conditions.Select(
            (DirectiveCondition condition) =>
                $"{condition.Field} {condition.Operator} \"{condition.Value}\""));

        return $"✅ Directive обновлена: \"{directive.Name}\"\r\nНовые условия: {conditionsDesc}";
    }

    [Description("Toggles a directive between Active and Paused status.")]
    public async Task<string> ToggleDirective(
        [Description("Directive ID (GUID)")] string directiveId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(directiveId, out var id))
        {
            return "❌ Невалидный ID directive";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();

        var guardError = await scope.ServiceProvider
            .GetRequiredService<IAiActionAuthorizer>()
            .CheckAsync(AiProtectedAction.ManageDirectives, cancellationToken);
        if (guardError != null) return guardError;

        var sp = scope.ServiceProvider;
        var dbContext = sp.GetRequiredService<AiDbContext>();

        // Tracked entity, so flipping Status and then saving is enough to persist it.
        var directive = await dbContext.PigDirectives.FindAsync([id], cancellationToken);
        if (directive == null)
            return "❌ Directive не найдена";

        var directiveGuardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, directive.BusinessProcessId, cancellationToken);
        if (directiveGuardError != null) return directiveGuardError;

        if (directive.Status == DirectiveStatus.Archived)
            return "❌ Архивированная directive не может быть переключена";

        // Active becomes Paused, and any other status becomes Active. Archived cannot reach this
        // line because it was returned above.
        directive.Status = directive.Status == DirectiveStatus.Active
            ? DirectiveStatus.Paused
            : DirectiveStatus.Active;
        directive.UpdatedAt = DateTime.UtcNow;

        await dbContext.SaveChangesAsync(cancellationToken);

        return $"✅ Directive \"{directive.Name}\" — статус: {directive.Status}";
    }

    [Description("Archives (soft-deletes) a directive. It will no longer be evaluated.")]
    public async Task<string> DeleteDirective(
        [Description("Directive ID (GUID)")] string directiveId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(directiveId, out var id))
        {
            return "❌ Невалидный ID directive";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();

        var guardError = await scope.ServiceProvider
            .GetRequiredService<IAiActionAuthorizer>()
            .CheckAsync(AiProtectedAction.ManageDirectives, cancellationToken);
        if (guardError != null) return guardError;

        var sp = scope.ServiceProvider;
        var dbContext = sp.GetRequiredService<AiDbContext>();

        // There is no archived check, so deleting an already archived directive succeeds again and
        // only refreshes UpdatedAt.
        var directive = await dbContext.PigDirectives.FindAsync([id], cancellationToken);
        if (directive == null)
            return "❌ Directive не найдена";

        var directiveGuardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, directive.BusinessProcessId, cancellationToken);
        if (directiveGuardError != null) return directiveGuardError;

        // Soft delete: the row and its execution records stay, so GetDirectiveHistory still works
        // for an archived directive.
        directive.Status = DirectiveStatus.Archived;
        directive.UpdatedAt = DateTime.UtcNow;
        await dbContext.SaveChangesAsync(cancellationToken);

        return $"✅ Directive \"{directive.Name}\" удалена (архивирована)";
    }

    [Description("Shows the execution history of a directive — when it was evaluated and whether it triggered.")]
    public async Task<string> GetDirectiveHistory(
        [Description("Directive ID (GUID)")] string directiveId,
        [Description("Maximum number of records to return (default: 10)")] int limit = 10,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(directiveId, out var id))
        {
            return "❌ Невалидный ID directive";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();
        // The history tool skips the ManageDirectives check. Access is gated only by the license
        // guard on the directive's business process, after the directive is loaded.
        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();

        var directive = await dbContext.PigDirectives.FindAsync([id], cancellationToken);
        if (directive == null)
            return "❌ Directive не найдена";

        var guardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, directive.BusinessProcessId, cancellationToken);
        if (guardError != null) return guardError;

        // Takes the newest executions first, up to limit. With limit 10 and 3 stored executions,
        // three rows come back and the header reports 3.
        var executions = await dbContext.PigDirectiveExecutions
            .Where(execution => execution.DirectiveId == id)
            .OrderByDescending(execution => execution.EvaluatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);

        if (executions.Count == 0)
        {
            return $"Directive \"{directive.Name}\" — ещё не оценивалась.";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"История directive \"{directive.Name}\" (последние {executions.Count}):");
        // Totals come from the directive's own counters, not from the rows fetched, so they can
        // exceed the number of lines listed below.
        sb.AppendLine($"Всего: оценена {directive.TimesEvaluated} раз, сработала {directive.TimesTriggered} раз");
        sb.AppendLine();

        foreach (var execution in executions)
        {
            var triggerMarker = execution.Triggered ? "🔔 Сработала" : "— Не сработала";
            sb.AppendLine($"  {execution.EvaluatedAt:yyyy-MM-dd HH:mm} {triggerMarker}");
            // Reasoning and action-result lines are added only when those fields are non-null, so
            // an evaluation with neither prints just its timestamp line.
            if (execution.Reasoning != null)
            {
                sb.AppendLine($"    Причина: {execution.Reasoning}");
            }

            if (execution.ActionResult != null)
            {
                sb.AppendLine($"    Действие: {execution.ActionResult}");
            }
        }

        return sb.ToString();
    }

    [Description("Lists configured notification channels for a business process.")]
    public async Task<string> ListChannels(
        [Description("Business Process ID (GUID)")] string businessProcessId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(businessProcessId, out var bpId))
        {
            return "❌ Невалидный businessProcessId — ожидается GUID";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();
        var guardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, bpId, cancellationToken);
        if (guardError != null) return guardError;
        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();

        // Inactive channels are listed too, with their state shown, newest first.
        var channels = await dbContext.NotificationChannels
            .Where(channel => channel.BusinessProcessId == bpId)
            .OrderByDescending(channel => channel.CreatedAt)
            .ToListAsync(cancellationToken);

        if (channels.Count == 0)
        {
            return "Нет настроенных каналов для этого бизнес-процесса.";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Каналы уведомлений ({channels.Count}):");

        foreach (var channel in channels)
        {
            // IsActive is shown as a label so inactive channels can be told apart in the list.
            var activeStatus = channel.IsActive ? "Active" : "Inactive";
            sb.AppendLine($"  - \"{channel.Name}\" [{channel.ChannelType}] ({activeStatus}) ID: {channel.Id}");
        }

        return sb.ToString();
    }

    [Description("Creates a notification channel (e.g. Webhook) for external actions.")]
    public async Task<string> CreateChannel(
        [Description("Business Process ID (GUID)")] string businessProcessId,
        [Description("Channel name, e.g. 'Alerts webhook'")] string name,
        [Description("Channel type: Webhook")] string channelType,
        [Description("JSON configuration, e.g. {\"url\": \"https://...\", \"headers\": {\"X-Api-Key\": \"...\"}}")] string configJson,
        CancellationToken cancellationToken = default)
    {
        // The type check runs before GUID parsing and is exact and case-sensitive: only "Webhook"
        // passes.
        if (channelType != "Webhook")
        {
            return "❌ Неизвестный тип канала. Доступные: Webhook";
        }

        if (!Guid.TryParse(businessProcessId, out var bpId))
        {
            return "❌ Невалидный businessProcessId — ожидается GUID";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();

        // Same short-circuit as CreateDirective: the license guard runs only after the permission
        // check passes.
        var guardError = await scope.ServiceProvider
            .GetRequiredService<IAiActionAuthorizer>()
            .CheckAsync(AiProtectedAction.ManageDirectives, cancellationToken)
            ?? await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, bpId, cancellationToken);
        if (guardError != null) return guardError;

        var sp = scope.ServiceProvider;
        var dbContext = sp.GetRequiredService<AiDbContext>();

        // Owner resolution matches CreateDirective: the calling user's id if parseable, otherwise
        // the AI system actor.
        var ownerUserId = Guid.TryParse(IntelligenceCallContext.Current?.UserId, out var uid)
            ? uid
            : SystemActorIds.AiSystem;

        // ConfigJson is stored exactly as given. It is not parsed or validated here.
        var channel = new NotificationChannel
        {
            BusinessProcessId = bpId,
            OwnerUserId = ownerUserId,
            Name = name,
            ChannelType = channelType,
            ConfigJson = configJson
        };

        dbContext.NotificationChannels.Add(channel);
        await dbContext.SaveChangesAsync(cancellationToken);

        return $"✅ Канал создан: \"{channel.Name}\"\r\nТип: {channel.ChannelType}\r\nID: {channel.Id}";
    }

    [Description("Sends a test notification through a channel to verify it works.")]
    public async Task<string> TestChannel(
        [Description("Channel ID (GUID)")] string channelId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(channelId, out var id))
        {
            return "❌ Невалидный ID канала";
        }

        await using var scope = serviceProvider.CreateAiToolAsyncScope();
        var sp = scope.ServiceProvider;
        var dbContext = sp.GetRequiredService<AiDbContext>();

        // The channel is loaded first because the license guard needs its business process.
        var channel = await dbContext.NotificationChannels.FindAsync([id], cancellationToken);
        if (channel == null)
            return "❌ Канал не найден";

        // Sending a test needs only the license guard. No ManageDirectives permission is checked.
        var guardError = await BusinessProcessLicenseToolGuard.CheckAsync(scope.ServiceProvider, channel.BusinessProcessId, cancellationToken);
        if (guardError != null) return guardError;

        // Builds a lookup of every registered transport on each call, keyed by ChannelType and
        // ignoring case, so a stored "webhook" finds a transport that reports "Webhook".
        var transports = sp.GetServices<IChannelTransport>()
            .ToDictionary(
                (IChannelTransport transport) => transport.ChannelType,
                StringComparer.OrdinalIgnoreCase);
        // A channel type with no registered transport ends the test before anything is sent.
        if (!transports.TryGetValue(channel.ChannelType, out var transport))
            return "❌ Нет транспорта для типа: " + channel.ChannelType;

        // The payload carries no related insight and points at the channel's own business process.
        // The channel's IsActive flag is not consulted, so inactive channels can be tested too.
        var testPayload = new NotificationPayload(
            Title: "Тестовое уведомление",
            Body: "Это тестовое сообщение от EVVIVIO WelveLia",
            Severity: "Info",
            RelatedInsightId: new Guid?(),
            BusinessProcessId: new Guid?(channel.BusinessProcessId));

        // The transport's Message is returned whether the send succeeds or fails. Only Success
        // selects the prefix. Exceptions thrown by SendAsync are not caught here.
        var result = await transport.SendAsync(channel, testPayload, cancellationToken);

        return result.Success
            ? $"✅ Тест успешен: {result.Message}"
            : $"❌ Тест провален: {result.Message}";
    }
}
