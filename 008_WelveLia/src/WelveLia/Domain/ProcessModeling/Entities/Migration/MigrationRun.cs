/*
 * Persisted progress record for one migration run, stored in table MigrationRun under schema
 * BusinessKit. It counts maps, nodes, connectors and callouts, and holds the batch size, last
 * processed map id and timing. It also exposes two computed progress figures that are not stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.Migration;

[Table("MigrationRun", Schema = "BusinessKit")]
public class MigrationRun
{
    [Key]
    public Guid Id { get; set; }

    [Required]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required]
    public MigrationRunStatus Status { get; set; }

    [Required]
    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public int TotalMaps { get; set; }

    public int CompletedMaps { get; set; }

    public int FailedMaps { get; set; }

    public int SkippedMaps { get; set; }

    public int TotalNodes { get; set; }

    public int MigratedNodes { get; set; }

    public int TotalConnectors { get; set; }

    public int MigratedConnectors { get; set; }

    public int TotalCallouts { get; set; }

    public int MigratedCallouts { get; set; }

    /// <summary>
    /// Set to 10 unless the run is given another value.
    /// </summary>
    public int BatchSize { get; set; } = 10;

    public Guid? LastProcessedMapId { get; set; }

    public long? TotalDurationMs { get; set; }

    [MaxLength(50)]
    public string? MigrationVersion { get; set; }

    /// <summary>
    /// Skipped maps are left out of the denominator. For example, with 20 total, 4 skipped, 6
    /// completed and 2 failed, the result is 8 / 16 * 100 = 50. If the denominator is zero or less,
    /// it returns 0 instead of dividing.
    /// </summary>
    [NotMapped]
    public double ProgressPercent =>
        (TotalMaps - SkippedMaps) > 0
            ? (double)(CompletedMaps + FailedMaps) / (TotalMaps - SkippedMaps) * 100
            : 0;

    /// <summary>
    /// Using the same counts, 20 - 6 - 2 - 4 = 8 maps remain.
    /// </summary>
    [NotMapped]
    public int RemainingMaps => TotalMaps - CompletedMaps - FailedMaps - SkippedMaps;
}
