namespace WelveLia.AI.Models.Ocpm;

/// <summary>Lifecycle of one object type: its states, the transitions between them, and how many objects end in each state.</summary>
public sealed class ObjectLifecycleModel
{
    public string ObjectType { get; init; } = "";
    public IReadOnlyList<ObjectState> States { get; init; } = [];
    public IReadOnlyList<ObjectStateTransition> Transitions { get; init; } = [];
    public IReadOnlyDictionary<string, int> CurrentStateDistribution { get; init; } = new Dictionary<string, int>();
}
