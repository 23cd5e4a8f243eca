/*
 * Records that describe a process model as a graph keyed by alias, where each step's Next branches
 * name other steps by ToAlias, so the linter can check flow breaks and branch labels without the
 * full snapshot.
 */
namespace WelveLia.AI.Services.ProcessDescriptions;

public sealed record OutlineStep(
    string Alias,
    string Name,
    string Kind,
    int Order,
    string? ParticipantAlias,
    IReadOnlyList<string> Markers,
    IReadOnlyList<OutlineBranch> Next,
    IReadOnlyList<string> ReadsData,
    IReadOnlyList<string> WritesData);

public sealed record OutlineMessage(
    string Name,
    string FromParticipantAlias,
    string ToParticipantAlias,
    string? FromStepAlias,
    string? ToStepAlias);

public sealed record OutlineData(string Alias, string Name, string Kind);

/// <summary>
/// A ComponentCount above 1 makes the linter report a disconnected model.
/// </summary>
public sealed record ProcessOutline(
    string? MapTitle,
    IReadOnlyList<OutlineParticipant> Participants,
    IReadOnlyList<OutlineStep> Steps,
    IReadOnlyList<OutlineMessage> Messages,
    IReadOnlyList<OutlineData> Data,
    IReadOnlyList<string> StartStepAliases,
    IReadOnlyList<string> EndStepAliases,
    int ComponentCount);
