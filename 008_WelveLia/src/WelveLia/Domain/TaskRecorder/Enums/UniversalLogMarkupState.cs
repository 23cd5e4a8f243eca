namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// The values are grouped by tens, and 0 matches no state. CompletedWithErrors (40) lies outside
/// the group of 30s.
/// </summary>
public enum UniversalLogMarkupState 
{
    Pending = 10, // задача Hangfire создана
    ParsingRecords = 11, // первый запуск: стрим-скан SQLite, отбор записей по правилам

    Processing = 20, // маркировка выбранных записей, реактивная фаза
    Completed = 30, // терминальные состояния
    Cancellation = 31, // попыка отмены/остановки задачи
    
    CompletedWithErrors = 40
}
