namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// One mined pattern — its (possibly collapsed) Vocabulary token sequence and its support count:
/// how many (extended) traces contain it as a contiguous run.
/// </summary>
internal sealed record MinedPattern(int[] Sequence, int Support);
