using WelveLia.AI.Models.Audit;
namespace WelveLia.AI.Models.Graph;

/// <summary>
/// Defines explicit Service Level boundaries for a discovered or historical process step.
/// </summary>
public class PigSLADefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Matches the single SlaDefinition reference on PigProcessStep, so there is one definition per
    /// step.
    /// </summary>
    public Guid ProcessStepId { get; set; }

    /// <summary>
    /// Critical threshold triggering breach evaluations.
    /// </summary>
    public TimeSpan MaxDuration { get; set; }

    /// <summary>
    /// Warning threshold triggering warning diagnostics.
    /// </summary>
    public TimeSpan WarningThreshold { get; set; }

    /// <summary>
    /// Custom rules about who should be notified upon SLA breach.
    /// </summary>
    public string? EscalationPolicy { get; set; }

    public PigProcessStep ProcessStep { get; set; } = null!;
}
