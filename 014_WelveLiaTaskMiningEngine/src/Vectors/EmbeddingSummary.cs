namespace WelveLia.TaskMining.Engine.Vectors;

/// <summary>The embed stage's counts: vectors already in the store, vectors computed now, and the vector length.</summary>
public sealed record EmbeddingSummary(int Reused, int Computed, int Dimension);
