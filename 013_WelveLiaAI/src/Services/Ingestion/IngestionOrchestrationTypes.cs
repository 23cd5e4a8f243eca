using Microsoft.Extensions.Localization;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Метаданные результата маппинга для DTO.
/// </summary>
/// <param name="MappingId">Идентификатор созданного mapping.</param>
/// <param name="SourceType"><c>"df"</c> или <c>"ocel"</c>.</param>
/// <param name="SourceName">Имя таблицы DataFrame или имя события OCEL.</param>
/// <param name="ActivitiesFound">Имена найденных активностей.</param>
/// <param name="EventsTotal">Общее число событий, если известно.</param>
public sealed record BatchMetadataDto(
    string MappingId,
    string SourceType,
    string SourceName,
    IReadOnlyList<string> ActivitiesFound,
    long? EventsTotal = null);

/// <summary>
/// Результат оркестратора этапа (Extraction/Mapping/Completion).
/// </summary>
/// <param name="Accepted">Шаг принят и может быть выполнен.</param>
/// <param name="IsDuplicate">Шаг распознан как дубль.</param>
/// <param name="IsCancelled">Job помечен Cancelled.</param>
/// <param name="IsExpired">Маппинг устарел.</param>
public sealed record BatchResult(
    bool Accepted,
    bool IsDuplicate = false,
    bool IsCancelled = false,
    bool IsExpired = false);

/// <summary>
/// Результат создания Job.
/// </summary>
/// <param name="JobId">Созданный Job ID.</param>
/// <param name="Secret">Batch-секрет.</param>
public sealed record IngestionJobResult(Guid JobId, string Secret);

/// <summary>
/// Запрос на создание Job Stage-1 (Extraction).
/// </summary>
/// <param name="ContentHash">Хэш содержимого загруженного файла.</param>
public sealed record CreateIngestionJobRequest(
    Guid BusinessProcessId,
    IngestionSource Source,
    string ProcessName,
    string? SourceSystemTag = null,
    string? Description = null,
    string? UploadedFileName = null,
    Guid? UploadedByUserId = null,
    Guid? OperatorConnectionId = null,
    string? ContentHash = null);

/// <summary>
/// Маркер ошибки неподдерживаемого или неопознанного формата входного файла загрузки.
/// </summary>
public sealed class UnsupportedFileFormatException : InvalidOperationException
{
    /// <param name="extension">Расширение исходного имени файла.</param>
    public UnsupportedFileFormatException(string extension)
        : base($"Неподдерживаемый формат файла '{extension}'. Поддерживаются: .csv, .xlsx, .xls")
    {
    }
}

/// <summary>
/// Реестр отмены ingestion-работ по JobId.
/// </summary>
public sealed class IngestionCancellationRegistry
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Entry> _entries = new();

    /// <summary>
    /// Регистрирует работу и возвращает её токен отмены.
    /// Повторная регистрация одного и того же JobId завершает предыдущую запись и создаёт новый токен.
    /// </summary>
    public CancellationToken Register(Guid jobId)
    {
        // Waiter continuations run asynchronously, so code resumed by Finish never runs inline
        // while the entry's lock is held.
        var entry = new Entry(new CancellationTokenSource(), new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        // Any earlier entry for this job is finished first: its waiters are released and its token
        // source is disposed. Its token will not be cancelled after that.
        if (_entries.TryRemove(jobId, out var oldEntry))
        {
            // The earlier worker may still call Complete; that call must not finish the new entry.
            lock (oldEntry.Gate)
            {
                entry.Superseded = oldEntry.Superseded + 1;
            }

            Finish(oldEntry);
        }

        _entries[jobId] = entry;
        return entry.Cancellation.Token;
    }

    /// <summary>
    /// Завершает регистрацию и разрешает ожидание отмены. Для неизвестного JobId метод ничего не делает.
    /// </summary>
    public void Complete(Guid jobId)
    {
        // Only the first Complete for a registration does anything; repeats and unknown ids are
        // no-ops.
        if (_entries.TryGetValue(jobId, out var entry))
        {
            lock (entry.Gate)
            {
                // A worker from a replaced registration completes without touching the current one.
                if (entry.Superseded > 0 && !entry.Finished)
                {
                    entry.Superseded--;
                    return;
                }
            }

            if (_entries.TryRemove(new KeyValuePair<Guid, Entry>(jobId, entry)))
            {
                Finish(entry);
            }
        }
    }

    /// <summary>
    /// Запрашивает отмену зарегистрированной работы.
    /// Возвращает <see langword="true"/>, когда запись найдена и токен отмены помечен.
    /// </summary>
    public bool Cancel(Guid jobId)
    {
        if (!_entries.TryGetValue(jobId, out var entry))
        {
            return false;
        }

        // The entry may be finished between the lookup and here. Checking Finished under the same
        // lock as Finish keeps Cancel off a disposed token source.
        lock (entry.Gate)
        {
            if (entry.Finished)
            {
                return false;
            }

            entry.Cancellation.Cancel();
            return true;
        }
    }

    /// <summary>
    /// True from Register until Complete or a later Register replaces the entry.
    /// </summary>
    public bool IsRunning(Guid jobId) => _entries.ContainsKey(jobId);

    /// <summary>
    /// Ожидает завершения регистрации Job или истечения заданного таймаута.
    /// Если Job уже неизвестен, задача завершается немедленно.
    /// </summary>
    public Task WaitForCompletionAsync(Guid jobId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!_entries.TryGetValue(jobId, out var entry))
        {
            // An unknown job counts as already finished.
            return Task.CompletedTask;
        }

        // Throws TimeoutException when the timeout elapses and OperationCanceledException when the
        // caller cancels. The completion task itself only ever succeeds.
        return entry.Completion.Task.WaitAsync(timeout, cancellationToken);
    }

    /// <summary>
    /// Атомарно помечает запись как завершённую; блокировка исключает гонку с <see cref="Cancel"/>.
    /// </summary>
    private static void Finish(Entry entry)
    {
        lock (entry.Gate)
        {
            // The flag is set before Dispose, inside the lock, so a concurrent Cancel sees
            // Finished and returns false.
            entry.Finished = true;
            entry.Completion.TrySetResult();
            entry.Cancellation.Dispose();
        }
    }

    private sealed record Entry(CancellationTokenSource Cancellation, TaskCompletionSource Completion)
    {
        public Lock Gate { get; } = new();
        public bool Finished { get; set; }
        public int Superseded { get; set; }
    }
}

/// <summary>
/// Приводит исключение загрузки к короткому тексту для оператора, сохраняемому в Job:
/// недоступность хранилища событий даёт отдельное сообщение, ошибки валидации и формата
/// передаются своим текстом, всё остальное — нейтральной внутренней ошибкой.
/// </summary>
public static class IngestionErrorNormalizer
{
    public const string Internal = "Внутренняя ошибка загрузки — подробности в журнале сервера";
    public const string SpoolMissing = "Файл загрузки не сохранился на сервере — загрузите его ещё раз";
    public const string StoreUnavailable = "Хранилище событий недоступно — журнал не загружен";

    public static string Normalize(Exception exception)
    {
        // Arms are tested in order, so the store-unavailable case wins over the broader arms.
        // UnsupportedFileFormatException is an InvalidOperationException, so its text reaches the
        // operator unchanged.
        return exception switch
        {
            WelveLia.AI.Services.Graph.OcelStoreUnavailableException => StoreUnavailable,
            InvalidOperationException or ArgumentException or FormatException => exception.Message,
            _ => Internal
        };
    }
}
