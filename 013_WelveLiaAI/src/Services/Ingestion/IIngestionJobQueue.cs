namespace WelveLia.AI.Services.Ingestion;

// Сигнал фоновому воркеру о новых задачах инжеста.
public interface IIngestionJobQueue
{
    // Сигнал на новые задачи инжеста. Вызывающий код возвращает управление сразу.
    void Notify();

    // Ожидает сигнала новой задачи либо истечения timeout. True = сигнал получен,
    // false = таймаут.
    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
