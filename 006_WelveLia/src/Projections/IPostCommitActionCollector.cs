namespace WelveLia.Projections;

/// <summary>
/// Коллектор отложенных действий
/// </summary>
public interface IPostCommitActionCollector
{
    /// <summary>
    /// Actions take a token, so each run can be cancelled by the caller.
    /// </summary>
    void Enqueue(Func<CancellationToken, Task> action);

    IReadOnlyList<Func<CancellationToken, Task>> DrainAll();
}
