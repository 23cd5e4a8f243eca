/*
 * Holds process search bounds: durations in whole seconds, event count range, allowed gap between
 * events, process names, a similarity threshold, and event masks.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class ProcessSearchSettings
{
    [Key]
    public int Id { get; set; }

    public bool EnabledAutoUpdate { get; set; }

    public long MinDurationSeconds { get; set; }

    public long MaxDurationSeconds { get; set; }

    public int MinEventsLength { get; set; }

    public int MaxEventsLength { get; set; }

    public int MaxGapEventsLength { get; set; }

    public string[] ProcessNames { get; set; }

    public int SimilarityThreshold { get; set; }

    public UserEventMaskSetting EventMask { get; set; }

    public bool SearchOnlyStartSequence { get; set; }

    public ICollection<UserEventMaskSetting> UserEventMasks { get; set; } = [];

    /// <summary>
    /// Leaves values at their defaults, with UserEventMasks empty rather than null.
    /// </summary>
    public ProcessSearchSettings() { }

    /// <summary>
    /// Sets everything except Id, SearchOnlyStartSequence and UserEventMasks.
    /// </summary>
    public ProcessSearchSettings(bool enabledAutoUpdate, TimeSpan minDuration, TimeSpan maxDuration, int minEventsLength,
        int maxEventsLength, int maxGapEventsLength, string[] processNames, int similarityThreshold, UserEventMaskSetting eventMask)
    {
        EnabledAutoUpdate = enabledAutoUpdate;
        // The cast truncates: a minDuration of 90.7 seconds stores 90, so sub-second parts are
        // lost.
        MinDurationSeconds = (long)minDuration.TotalSeconds;
        MaxDurationSeconds = (long)maxDuration.TotalSeconds;
        MinEventsLength = minEventsLength;
        MaxEventsLength = maxEventsLength;
        MaxGapEventsLength = maxGapEventsLength;
        ProcessNames = processNames;
        SimilarityThreshold = similarityThreshold;
        EventMask = eventMask;
    }
}
