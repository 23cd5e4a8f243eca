using System;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.ValueObjects;

/// <summary>
/// Value Object representing a Git-like branch for process model versions
/// </summary>
public record BranchInfo
{
    public Guid Id { get; init; }
    public Guid? ParentBranchId { get; init; }
    public BranchInfo? ParentBranch { get; init; }
    public long Variant { get; init; } = 1L; // Default variant
    /// <summary>
    /// Path is this branch's PostgreSQL ltree position. Unlike the init-only fields, it can be
    /// reassigned after construction.
    /// </summary>
    public LTree Path { get; set; }
    public Guid MapId { get; init; }
    public int MapLevel { get; init; }
    public long ForkedAtVersion { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public Guid? DeletedBy { get; set; }
}
