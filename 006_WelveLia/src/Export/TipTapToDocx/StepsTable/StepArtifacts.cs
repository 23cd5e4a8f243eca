/*
 * Artifact lists and performer name that the resolver gathers for one step.
 */
namespace WelveLia.Export.TipTapToDocx.StepsTable;

public sealed record StepArtifacts(
    IReadOnlyList<string> Inputs,
    IReadOnlyList<string> Outputs,
    IReadOnlyList<string> ItSystems,
    string Performer);
