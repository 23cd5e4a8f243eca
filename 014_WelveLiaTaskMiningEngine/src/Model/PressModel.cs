namespace WelveLia.TaskMining.Engine.Model;

/// <summary>
/// A letter of a model — the cluster it stands for and whether it is mute.
/// </summary>
public sealed record ModelLetter(int ClusterId, bool IsMute)
{
}

/// <summary>
/// An operation of a model — its local id, its department, the canonical sequence of letter ids (<c>Sequence</c>) and its variant
/// sequences (<c>VariantSequences</c>).
/// </summary>
public sealed record ModelOperation(int LocalId, string Department, int[] Sequence, IReadOnlyList<int[]> VariantSequences)
{
}

/// <summary>
/// A process of a model — its local id, the operations of its core part and all of its member operations.
/// </summary>
public sealed record ModelProcess(int LocalId, int[] CoreOperationIds, int[] MemberOperationIds)
{
}
