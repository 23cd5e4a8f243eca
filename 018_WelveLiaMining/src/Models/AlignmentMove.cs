namespace WelveLia.Mining.Models;

public sealed record AlignmentMove(AlignmentMoveType Type, string? LogActivity, string? ModelActivity, int? TracePosition);
