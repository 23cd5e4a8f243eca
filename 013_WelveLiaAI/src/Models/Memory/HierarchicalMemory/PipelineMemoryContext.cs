/*
 * Combines up to four memory layers into one prompt section that is cut to a rough size budget.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

public sealed record PipelineMemoryContext
{
    public OrganizationKnowledge? Organization { get; init; }
    public ProcessKnowledge? ProcessKnowledge { get; init; }
    public OperationalState? OperationalState { get; init; }
    public ActionLearningState? ActionLearning { get; init; }

    /// <summary>
    /// Collects each present layer's fragment with a fixed priority, from process knowledge first
    /// to organization last. It then appends them in that order under a heading until the next one
    /// would not fit.
    /// </summary>
    public string ToPromptFragment(int maxTokenBudget = 1200)
    {
        var fragments = new List<(int Priority, string Content)>();

        if (ProcessKnowledge is not null)
        {
            var fragment = ProcessKnowledge.ToPromptFragment();
            if (!string.IsNullOrWhiteSpace(fragment))
                fragments.Add((1, fragment));
        }

        if (OperationalState is not null)
        {
            var fragment = OperationalState.ToPromptFragment();
            if (!string.IsNullOrWhiteSpace(fragment))
                fragments.Add((2, fragment));
        }

        if (ActionLearning is not null)
        {
            var fragment = ActionLearning.ToPromptFragment();
            if (!string.IsNullOrWhiteSpace(fragment))
                fragments.Add((3, fragment));
        }

        if (Organization is not null)
        {
            var fragment = Organization.ToPromptFragment();
            // The organization fragment always contains its heading, so this check passes whenever
            // Organization is set.
            if (!string.IsNullOrWhiteSpace(fragment))
                fragments.Add((4, fragment));
        }

        // Returns an empty string, not a bare heading, when no layer produced text.
        if (fragments.Count == 0) return "";

        // Treats a token as about four characters, so the default 1200 allows 4800 characters,
        // including the heading already written.
        var budget = maxTokenBudget * 4;
        var sb = new StringBuilder();
        sb.AppendLine("## Корпоративная память");
        sb.AppendLine();

        foreach (var (_, content) in fragments.OrderBy(f => f.Priority))
        {
            // Stops at the first fragment that does not fit instead of trying later ones, so all
            // lower priorities are dropped. The newline added after each fragment is not counted
            // against the budget.
            if (sb.Length + content.Length > budget) break;
            sb.Append(content);
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
