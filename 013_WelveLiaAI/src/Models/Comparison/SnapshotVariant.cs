namespace WelveLia.AI.Models.Comparison;

/// <summary>A variant of a snapshot (stored in its VariantsJson): the activity sequence and how many cases follow it.</summary>
public sealed record SnapshotVariant(IReadOnlyList<string> Seq, int Count);
