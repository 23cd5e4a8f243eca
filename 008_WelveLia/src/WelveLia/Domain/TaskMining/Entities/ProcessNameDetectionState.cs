/*
 * Keeps progress for process-name detection: the last handled event time and the last run time,
 * both in UTC and nullable.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskMining.Entities;

public class ProcessNameDetectionState
{
    [Key]
    public int Id { get; set; }

    public DateTime? LastProcessedEventTimeUtc { get; set; }

    public DateTime? LastRunAtUtc { get; set; }
}
