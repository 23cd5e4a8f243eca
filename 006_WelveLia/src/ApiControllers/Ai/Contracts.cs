using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.ApiControllers.Ai;

/// <summary>Result of creating a business process from a scenario.</summary>
public sealed record BusinessProcessCreatedFromScenarioDto(
    BusinessProcess BusinessProcess,
    Guid? DiscoveryContextId,
    long EventsCount,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<IngestionJobSnapshot> Jobs);

/// <summary>One row sent when initialising events for a scenario.</summary>
public sealed record EventTypeInput(
    string EventType,
    bool IsCaseInitiator,
    string? AttributeFiltersJson);

/// <summary>Patch body for a single event-type definition.</summary>
public sealed record EventTypeUpdateInput(
    bool IsCaseInitiator,
    string? AttributeFiltersJson);

/// <summary>Body for creating an object type of a scenario.</summary>
public sealed record ObjectTypeInput(
    string TypeName,
    string SourceSystem,
    string? IdAttribute,
    bool IsCaseIdentifier,
    bool IsInScope,
    string? AttributeFiltersJson,
    string? Category = null);

/// <summary>Patch body — TypeName / SourceSystem / IdAttribute cannot be changed.</summary>
public sealed record ObjectTypeUpdateInput(
    bool IsCaseIdentifier,
    bool IsInScope,
    string? AttributeFiltersJson);
