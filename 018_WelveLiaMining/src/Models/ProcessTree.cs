/*
 * Represents a process tree as a recursive record hierarchy where each leaf or operator node
 * implements two depth-first, left-to-right walks: one collects activity names and one writes a
 * compact text form. The public entry points on the base record create one list or StringBuilder
 * and pass it down, so children append to the parent's buffer instead of returning strings.
 */
using System.Text;

namespace WelveLia.Mining.Models;

/// <summary>
/// Process tree of activities, silent steps and operator nodes.
/// </summary>
public abstract record ProcessTree
{
    public IReadOnlyList<string> Activities()
    {
        var activities = new List<string>();
        CollectActivities(activities);
        return activities;
    }

    internal abstract void CollectActivities(List<string> activities);

    /// <summary>
    /// Sealed so derived records cannot replace it with the generated property listing; for
    /// example, Sequence(a, ExclusiveChoice(b, silent)) prints as →(a, ×(b, τ)).
    /// </summary>
    public sealed override string ToString()
    {
        var builder = new StringBuilder();
        AppendTo(builder);
        return builder.ToString();
    }

    internal abstract void AppendTo(StringBuilder builder);
}

public sealed record ActivityLeaf(string ActivityName) : ProcessTree
{
    internal override void CollectActivities(List<string> activities) =>
        activities.Add(ActivityName);

    internal override void AppendTo(StringBuilder builder) =>
        builder.Append(ActivityName);
}

public sealed record SilentLeaf : ProcessTree
{
    /// <summary>
    /// Silent steps add no activity name.
    /// </summary>
    internal override void CollectActivities(List<string> activities)
    {
    }

    internal override void AppendTo(StringBuilder builder) =>
        builder.Append('τ');
}

public sealed record ProcessTreeOperatorNode(
    ProcessTreeOperator Operator,
    IReadOnlyList<ProcessTree> Children) : ProcessTree
{
    /// <summary>
    /// Duplicates are kept, so a tree naming "a" twice yields "a" twice.
    /// </summary>
    internal override void CollectActivities(List<string> activities)
    {
        foreach (var child in Children)
            child.CollectActivities(activities);
    }

    internal override void AppendTo(StringBuilder builder)
    {
        builder.Append(OperatorSymbol(Operator)).Append('(');
        for (var i = 0; i < Children.Count; i++)
        {
            if (i > 0)
                builder.Append(", ");
            Children[i].AppendTo(builder);
        }

        builder.Append(')');
    }

    /// <summary>
    /// Enum values outside the four cases print as '?' instead of throwing.
    /// </summary>
    private static char OperatorSymbol(ProcessTreeOperator treeOperator) =>
        treeOperator switch
        {
            ProcessTreeOperator.Sequence => '→',
            ProcessTreeOperator.ExclusiveChoice => '×',
            ProcessTreeOperator.Parallel => '∧',
            ProcessTreeOperator.Loop => '↺',
            _ => '?'
        };
}
