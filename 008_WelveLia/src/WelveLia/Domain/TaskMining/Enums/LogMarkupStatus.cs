namespace WelveLia.Domain.TaskMining.Enums;

public enum LogMarkupStatus
{
    /// <summary>
    /// New is 0, so an unset status reads as New.
    /// </summary>
    New = 0,
    Pending = 1,
    InProgress = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5,
    SourceLogNotFound = 6, // Записей, к которым правят маркировку, не существует (ошибки БД)
    Skipped = 7 // маркировка лога не требуется
}
