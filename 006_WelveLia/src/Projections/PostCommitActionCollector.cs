namespace WelveLia.Projections;

/// <summary>Collects the actions to run after the current unit of work commits; one per scope.</summary>
public class PostCommitActionCollector : IPostCommitActionCollector
{
    private readonly List<Func<CancellationToken, Task>> _actions = new();

    public void Enqueue(Func<CancellationToken, Task> action) => _actions.Add(action);

    public IReadOnlyList<Func<CancellationToken, Task>> DrainAll()
    {
        var all = _actions.ToArray();
        _actions.Clear();
        return all;
    }
}
