namespace WelveLia.AI.Models;

public sealed record PinnedMapReference(Guid MapId, string MapName);
