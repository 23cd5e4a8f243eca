/*
 * Data records for the steps table: a node paired with its display name, and a collected step list
 * with a truncation flag.
 */
namespace WelveLia.Export.TipTapToDocx.StepsTable;

public sealed record ProcessStep(NodeForExport Node, string Name)
{
    public Guid Id => Node.Id;

    public string Type => Node.Type;
}

public sealed record StepCollectionResult(IReadOnlyList<ProcessStep> Steps, bool Truncated);
