/*
 * A time-bounded group of gray user events with counts of events, systems and transitions.
 */
using System;
using System.Collections.Generic;
using WelveLia.Domain.TaskMining.Entities;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class UniversalLogCluster
{
    public DateTime StartEventTime { get; set; }
    public DateTime EndEventTIme { get; set; }
    /// <summary>
    /// Whole seconds, rounded down: a start of 10:00:00 and an end of 10:01:30.7 give 90.
    /// </summary>
    public long DurationSeconds => (int)Math.Floor((EndEventTIme - StartEventTime).TotalSeconds);
    public int Capacity { get; set; }
    public int EventsCount { get; set; }
    public int RecorderMetadata { get; set; }
    public int SystemsCount { get; set; }
    public int TransitionSystemCount { get; set; }
    public List<GrayUserEvent> Events { get; set; }
}
