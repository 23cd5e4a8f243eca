namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>One Theme occurrence on a trace timeline (drives Space). Built by
/// <see cref="TrainingRowsBuilder.ThemeOccurrences"/>.</summary>
public sealed record ThemeOccurrenceRow(int ThemeLocalId, long TraceId, double StartEpoch, double EndEpoch);
