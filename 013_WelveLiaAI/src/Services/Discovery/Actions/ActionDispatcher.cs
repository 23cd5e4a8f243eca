using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using ActionRequest = WelveLia.AI.Models.Graph.PigActionRequest;

namespace WelveLia.AI.Services.Discovery.Actions;

/// <summary>
/// Диспетчер PIG-действий: создаёт запись Actions, вызывает executor, обновляет статус.
/// </summary>
public sealed class ActionDispatcher : IActionDispatcher
{
    private readonly AiDbContext _dbContext;
    private readonly ILogger<ActionDispatcher> _logger;
    private readonly Dictionary<string, IActionExecutor> _executorMap;

    public ActionDispatcher(
        AiDbContext dbContext,
        IEnumerable<IActionExecutor> executors,
        ILogger<ActionDispatcher> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
        // ToDictionary throws if two executors report the same ActionType, so each type must have
        // exactly one registered executor.
        _executorMap = executors.ToDictionary(e => e.ActionType);
    }

    /// <summary>
    /// Дедуплицирует batch по idempotency key: если активное действие с тем же ключом
    /// уже существует — пропускает его. Каждое действие сохраняется отдельным SaveChanges,
    /// поэтому уже обработанные записи не теряются при падении на следующем.
    /// </summary>
    public async Task<IReadOnlyList<ActionRequest>> DispatchAsync(
        IReadOnlyList<ActionRequest> requests, CancellationToken cancellationToken)
    {
        var created = new List<ActionRequest>();

        // Нормализация ключей идемпотентности — стабильный ключ на каждый запрос.
        foreach (var grouped in requests)
        {
            // Keys are written back onto the incoming requests, so callers see the computed key on
            // the returned objects.
            if (string.IsNullOrEmpty(grouped.IdempotencyKey))
                grouped.IdempotencyKey = ComputeIdempotencyKey(grouped);
        }

        // Batch-lookup первой пачкой: активные с этим же ключом (не пересоздавать дубль).
        var batchKeys = requests.Select(r => r.IdempotencyKey).Where(key => key != null).Distinct().ToList();
        // Only Pending and Executed rows count as active; a key whose earlier action ended Failed
        // or Rejected can be created again.
        var existingKeys = await _dbContext.PigActionRequests
            .Where(existing => batchKeys.Contains(existing.IdempotencyKey) &&
                (existing.Status == ActionStatus.Pending || existing.Status == ActionStatus.Executed))
            .Select(existing => existing.IdempotencyKey)
            .ToListAsync(cancellationToken);

        // Ключи активных действий в БД и успешно добавленных в текущем batch,
        // чтобы внутренний дубль одного запуска не создавался дважды.
        var createdKeys = existingKeys.Where(key => key != null).ToHashSet(StringComparer.Ordinal);

        // Действия обрабатываются по одному: результат (Executed/Failed)
        // сразу сохраняется в БД до перехода к следующему действию.
        foreach (var request in requests)
        {
            // Covers both keys already in the database and keys saved earlier in this same batch.
            if (request.IdempotencyKey != null && createdKeys.Contains(request.IdempotencyKey))
            {
                _logger.LogInformation(
                    "A3 дедуп: активное действие с ключом {Key} уже существует — пропускаем {ActionType}",
                    request.IdempotencyKey,
                    request.ActionType);
                continue;
            }

            // Rows for an unknown type are saved as Failed without a Tier. Their key is never
            // added to createdKeys, so a repeat in the batch is recorded again.
            if (!_executorMap.TryGetValue(request.ActionType, out var executor))
            {
                request.Status = ActionStatus.Failed;
                request.ResultMessage = $"Неизвестный ActionType: {request.ActionType}";
                _logger.LogWarning("Неизвестный ActionType: {ActionType}", request.ActionType);
                _dbContext.PigActionRequests.Add(request);
                await _dbContext.SaveChangesAsync(cancellationToken);
                created.Add(request);
                continue;
            }

            // Если Tier не задан — берётся default executor'а.
            if (string.IsNullOrEmpty(request.Tier))
                request.Tier = executor.DefaultTier;

            // The row is saved as Pending before the executor runs, so the key is claimed before
            // any side effect happens.
            request.Status = ActionStatus.Pending;
            _dbContext.PigActionRequests.Add(request);

            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
                if (request.IdempotencyKey != null) createdKeys.Add(request.IdempotencyKey);
            }
            catch (DbUpdateException ex)
            {
                // Ошибка вставки: отсоединяем запись и проверяем, не вставлена ли уже
                // активная строка с этим ключом конкурентным прогоном.
                _dbContext.Entry(request).State = EntityState.Detached;
                // Detached first so the failed insert is not retried by the next SaveChanges. If
                // no active row with this key exists, the insert failed for another reason and the
                // exception is rethrown.
                var raced = await _dbContext.PigActionRequests.AnyAsync(existing =>
                    existing.IdempotencyKey == request.IdempotencyKey &&
                    (existing.Status == ActionStatus.Pending || existing.Status == ActionStatus.Executed), cancellationToken);
                if (!raced) throw;
                _logger.LogInformation(ex,
                    "A3: claim ключа {Key} проигран в конкурентной гонке ({ActionType}) — пропускаем",
                    request.IdempotencyKey,
                    request.ActionType);
                continue;
            }

            // Approve-tier actions stay Pending and are not executed here. They are still returned
            // as created.
            if (request.Tier == ActionTier.Approve)
            {
                _logger.LogInformation("Action {ActionType} поставлен в очередь на подтверждение", request.ActionType);
                created.Add(request);
                continue;
            }

            // An executor failure or exception only marks this action Failed; the loop goes on
            // with the next request.
            try
            {
                var result = await executor.ExecuteAsync(request, cancellationToken);
                request.Status = result.Success ? ActionStatus.Executed : ActionStatus.Failed;
                request.ResultMessage = result.Message;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка выполнения {ActionType}", request.ActionType);
                request.Status = ActionStatus.Failed;
                request.ResultMessage = $"Ошибка выполнения: {ex.Message}";
            }

            // Set for both Executed and Failed outcomes.
            request.ExecutedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);
            created.Add(request);
        }

        // Возвращаем только вновь созданные записи (дубли отфильтрованы).
        return created;
    }

    /// <summary>
    /// Example: "AdjustSla:" followed by the insight id. When an insight is present, parameters are
    /// not part of the key, so two actions of one type for the same insight share a key.
    /// </summary>
    private static string ComputeIdempotencyKey(ActionRequest request)
    {
        // Если действие связано с инсайтом — key = "actionType:insightId"
        if (request.RelatedInsightId.HasValue)
            return $"{request.ActionType}:{request.RelatedInsightId}";

        // Иначе ключ по контексту, карте, ActionType и хешу параметров,
        // чтобы разные действия одного типа не сливались в один key.
        return $"{request.DiscoveryContextId}:{request.ProcessMapId}:{request.ActionType}:{ShortHash(request.ParametersJson)}";
    }

    /// <summary>
    /// Takes the first 16 hex characters, which is 8 bytes of the SHA-256. Null parameters hash the
    /// same as an empty string.
    /// </summary>
    private static string ShortHash(string value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty)))[..16];
}
