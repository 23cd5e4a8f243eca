/*
 * Immutable record holding one automation candidate's figures, its step flow and its performer
 * names; graph variants are optional and default to null with a total of zero.
 */
using System.Collections.Generic;

namespace WelveLia.Services.TaskMining.Dtos
{
    public sealed record AutomationCandidateSnapshot(
        string Name,
        string? ObjectType,
        int AutomationPotential,
        int Support,
        double AvgDurationS,
        double Coherence,
        IReadOnlyList<string> Flow,
        IReadOnlyList<string> PerformerNames,
        IReadOnlyList<AutomationCandidateVariant>? GraphVariants = null,
        int GraphVariantsTotal = 0);
}
