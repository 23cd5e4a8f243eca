using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>A pool or a lane; <paramref name="IsMultiple"/> marks a multi-instance participant.</summary>
public sealed record OutlineParticipant(string Alias, string Name, bool IsMultiple, string ParentAlias);

/// <summary>An outgoing sequence flow: target alias, condition text, whether it is the gateway default.</summary>
public sealed record OutlineBranch(string ToAlias, string? Condition, bool IsDefault);
