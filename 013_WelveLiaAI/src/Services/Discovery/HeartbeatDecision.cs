/*
 * Decides whether a new run should start, returning the flag together with a reason; the checks
 * run in order and the first one that matches wins.
 */
namespace WelveLia.AI.Services.Discovery;

public readonly record struct HeartbeatDecision(bool ShouldRun, string Reason)
{
    private static HeartbeatDecision Skip(string reason) => new(false, reason);

    private static HeartbeatDecision Go(string reason) => new(true, reason);

    public static HeartbeatDecision Evaluate(
        bool anyRunActive, DateTime? latestCompletedIngestionAt, DateTime? lastRunCompletedAt,
        DateTime now, TimeSpan staleness)
    {
        if (anyRunActive)
            return Skip("прогон уже выполняется");
        if (latestCompletedIngestionAt is null)
            return Skip("нет загруженных данных");
        if (lastRunCompletedAt is null)
            return Go("процесс ещё не анализировался");
        // Newer ingested data triggers a run even inside the staleness window.
        if (latestCompletedIngestionAt > lastRunCompletedAt)
            return Go("появились данные новее последнего прогона");
        // Uses >=, so with a one-hour staleness a run that finished at 09:00 is due again at
        // exactly 10:00.
        if (now - lastRunCompletedAt.Value >= staleness)
            return Go("истёк интервал актуализации (staleness)");
        return Skip("свежий прогон, новых данных нет");
    }
}
