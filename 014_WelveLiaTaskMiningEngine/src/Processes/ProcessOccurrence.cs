using WelveLia.TaskMining.Engine.Alphabet;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>Where one occurrence of a variant sits in time, for its trace to be chosen by when asked.</summary>
public sealed record ProcessOccurrence(long TraceId, double StartEpoch, double EndEpoch);
