/*
 * Stores one process name seen in recorded events, with its normalized form, first and last
 * sighting times in UTC, and whether and when it was processed.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskMining.Entities;

public class DetectedProcessName
{
    [Key]
    public Guid Id { get; set; }

    [Required]
    public string ProcessName { get; set; } = string.Empty;

    [Required]
    public string NormalizedProcessName { get; set; } = string.Empty;

    public DateTime FirstSeenAtUtc { get; set; }

    public DateTime LastSeenAtUtc { get; set; }

    public bool IsProcessed { get; set; }

    public DateTime? ProcessedAtUtc { get; set; }
}
