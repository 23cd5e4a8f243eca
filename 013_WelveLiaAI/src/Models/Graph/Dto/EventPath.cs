/*
 * Immutable record holding one case's identifier and its event steps.
 */
namespace WelveLia.AI.Models.Graph.Dto;

public sealed record EventPath(
    Guid CaseId,
    EventPathStep[] Steps
);
