/*
 * Defines an immutable audit record for business actions on processes, event logs, data sources
 * and BI exports. Static factories, one per action, fix the action and object type and build a
 * Russian message. Every message interpolates its arguments, so a null error prints as empty text.
 * The process, queue and deletion factories report Success only; the create, upload and
 * BI-generation factories take a success flag that selects the outcome and message. Object ids are
 * Guid strings; names come from the caller.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Audit;

/// <summary>
/// Запись аудита бизнес-функции: события процессов, журналов событий, источников данных
/// и выгрузок для BI.
/// </summary>
public sealed record BusinessAuditEvent(
    BusinessAuditAction Action,
    string ObjectType,
    string ObjectId,
    string ObjectName,
    BusinessAuditOutcome Outcome,
    Guid ActorUserId,
    string Message)
{
    /// <summary>
    /// These three strings are the only ObjectType values the factories use. They group events by
    /// process, event log or BI export.
    /// </summary>
    public const string ProcessObjectType = "BusinessProcess";
    public const string EventLogObjectType = "BusinessProcessEventLog";
    public const string BiExportObjectType = "BusinessProcessBiExport";

    public static BusinessAuditEvent ProcessCreated(
        Guid businessProcessId,
        string processName,
        Guid actorUserId,
        int eventCount = 0,
        int traceCount = 0,
        bool success = true,
        string? error = null)
    {
        // Failure ignores the counts. On success, eventCount 120 with traceCount 8 puts both
        // numbers in the message, while eventCount 0 leaves the counts out, even if traceCount is
        // not zero.
        string message = success
            ? eventCount > 0
                ? $"Создан процесс майнинга «{processName}» (загружено {eventCount} событий, {traceCount} кейсов)"
                : $"Создан процесс майнинга «{processName}»"
            : $"Не удалось создать процесс майнинга «{processName}»: {error}";

        return new BusinessAuditEvent(
            BusinessAuditAction.ProcessCreated,
            ProcessObjectType,
            businessProcessId.ToString(),
            processName,
            success ? BusinessAuditOutcome.Success : BusinessAuditOutcome.Failure,
            actorUserId,
            message);
    }

    public static BusinessAuditEvent EventLogUploaded(
        Guid businessProcessId,
        string processName,
        Guid actorUserId,
        int eventCount,
        int traceCount,
        bool replaceMode,
        bool success,
        string? error = null)
    {
        // The mode word only labels the message; it does not change the action or object type.
        string mode = replaceMode ? "замена" : "добавление";
        string message = success
            ? $"Загружен журнал событий в процесс «{processName}»: {eventCount} событий, {traceCount} кейсов (режим: {mode})"
            : $"Не удалось загрузить журнал событий в процесс «{processName}»: {error}";

        return new BusinessAuditEvent(
            BusinessAuditAction.EventLogUploaded,
            EventLogObjectType,
            businessProcessId.ToString(),
            processName,
            success ? BusinessAuditOutcome.Success : BusinessAuditOutcome.Failure,
            actorUserId,
            message);
    }

    /// <summary>
    /// Событие аудита загрузки журнала: файл принят и встал в очередь загрузки процесса.
    /// Результат загрузки фиксируется отдельным событием.
    /// </summary>
    public static BusinessAuditEvent EventLogUploadQueued(
        Guid businessProcessId,
        string processName,
        Guid actorUserId,
        string fileName,
        long bytes,
        bool replaceMode)
    {
        // The outcome is fixed to Success because this event only records acceptance of the file.
        // The byte count is written raw, with no unit conversion.
        string mode = replaceMode ? "замена" : "добавление";
        return new BusinessAuditEvent(
            BusinessAuditAction.EventLogUploadQueued,
            EventLogObjectType,
            businessProcessId.ToString(),
            processName,
            BusinessAuditOutcome.Success,
            actorUserId,
            $"Журнал «{fileName}» ({bytes} байт) принят в очередь загрузки процесса «{processName}» (режим: {mode})");
    }

    public static BusinessAuditEvent ProcessDeleted(
        Guid businessProcessId,
        string processName,
        Guid actorUserId)
    {
        // Has no failure variant, so it should only be raised after the delete has happened.
        return new BusinessAuditEvent(
            BusinessAuditAction.ProcessDeleted,
            ProcessObjectType,
            businessProcessId.ToString(),
            processName,
            BusinessAuditOutcome.Success,
            actorUserId,
            $"Удалён процесс майнинга «{processName}»");
    }

    public static BusinessAuditEvent DataSourceDeleted(
        Guid businessProcessId,
        Guid jobId,
        Guid actorUserId)
    {
        // The job id is both ObjectId and ObjectName, and the object type is the event-log type.
        // The process id appears only inside the message text.
        return new BusinessAuditEvent(
            BusinessAuditAction.DataSourceDeleted,
            EventLogObjectType,
            jobId.ToString(),
            jobId.ToString(),
            BusinessAuditOutcome.Success,
            actorUserId,
            $"Удалён источник данных {jobId} из процесса {businessProcessId}");
    }

    public static BusinessAuditEvent BiExportGenerated(
        Guid businessProcessId,
        string processName,
        long number,
        Guid actorUserId,
        long rowsCount,
        long durationMs,
        bool success,
        BiExportError? errorCode = null)
    {
        // Success reports row count and duration in milliseconds; failure replaces them with the
        // text mapped from the error code.
        string message = success
            ? $"Сформированы данные для BI процесса «{processName}» (выгрузка {number}): {rowsCount} строк за {durationMs} мс"
            : $"Не удалось сформировать данные для BI процесса «{processName}» (выгрузка {number}): {BiExportErrorText(errorCode)}";

        return new BusinessAuditEvent(
            BusinessAuditAction.BiExportGenerated,
            BiExportObjectType,
            businessProcessId.ToString(),
            processName,
            success ? BusinessAuditOutcome.Success : BusinessAuditOutcome.Failure,
            actorUserId,
            message);
    }

    /// <summary>
    /// Null or any code not listed maps to the generic generation-error text.
    /// </summary>
    private static string BiExportErrorText(BiExportError? errorCode)
    {
        return errorCode switch
        {
            BiExportError.Interrupted => "генерация прервана перезапуском сервера",
            BiExportError.TooLarge => "журнал процесса больше допустимого размера",
            BiExportError.BiReading => "BI читал данные дольше таймаута",
            _ => "ошибка генерации",
        };
    }

    public static BusinessAuditEvent BiExportDeleted(
        Guid businessProcessId,
        string processName,
        long number,
        Guid actorUserId)
    {
        // Like ProcessDeleted, this is always recorded as Success.
        return new BusinessAuditEvent(
            BusinessAuditAction.BiExportDeleted,
            BiExportObjectType,
            businessProcessId.ToString(),
            processName,
            BusinessAuditOutcome.Success,
            actorUserId,
            $"Удалены данные для BI процесса «{processName}» (выгрузка {number})");
    }
}
