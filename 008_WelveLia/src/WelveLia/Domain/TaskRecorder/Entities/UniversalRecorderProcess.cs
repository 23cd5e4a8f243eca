/*
 * A process found by a universal recorder: its name, probability, duration, system and transition
 * counts, and the actions it consists of. It can optionally be linked to a recorder, a universal
 * log and a project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class UniversalRecorderProcess
{
    [Key]
    public Guid Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Starts empty, so actions can be added without a null check.
    /// </summary>
    public ICollection<UniversalRecorderLogAction> ProcessActions { get; set; } = [];
    public int Probability { get; set; }
    public int? TaskRecorderId { get; set; }
    public TaskRecorder? TaskRecorder { get; set; }

    public Guid? UniversalLogId { get; set; }
    public UniversalRecorderLog? UniversalLog { get; set; }

    public int SourceLogId { get; set; }

    public Guid? TaskRecorderProjectId { get; set; }

    public TaskRecorderProject? TaskRecorderProject { get; set; } = null;

    public int DurationInSeconds { get; set; }

    public int SystemsCount { get; set; }
    public int TransitionSystemCount { get; set; }
}
