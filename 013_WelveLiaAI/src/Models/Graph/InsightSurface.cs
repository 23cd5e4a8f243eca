namespace WelveLia.AI.Models.Graph;

/// <summary>Originating surface/pipeline of an insight, as stored in <see cref="PigInsight.Surface"/>.</summary>
public static class InsightSurface
{
    public const string Process = "Process", Operational = "Operational", Transaction = "Transaction";
}
