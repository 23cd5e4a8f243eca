using WelveLia.TaskMining.Engine.Operations;

namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>
/// Попадание операции библиотеки в лог нового дня: окна её вхождений,
/// сгруппированные по трейсам. Support — число трейсов, Occurrences — число окон.
/// </summary>
public sealed record LibraryMatch(int OperationId, IReadOnlyList<(long TraceId, IReadOnlyList<EventWindow> Windows)> WindowsByTrace)
{
    public int Support => WindowsByTrace.Count;

    /// <summary>
    /// For two traces with 3 and 1 windows, Support is 2 and Occurrences is 4.
    /// </summary>
    public int Occurrences => WindowsByTrace.Sum(entry => entry.Windows.Count);
}
