/*
 * Describes which event and object types belong to a business process, with its default window
 * length and map version policy.
 */
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed record BusinessProcessScope(
    Guid BusinessProcessId,
    IReadOnlyList<BusinessProcessEventType> EventTypes,
    IReadOnlyList<ObjectTypeDefinition> ObjectTypes,
    int DefaultWindowDays,
    string MapVersionPolicy)
{
    public static BusinessProcessScope Empty(Guid id) => new(
        id,
        Array.Empty<BusinessProcessEventType>(),
        Array.Empty<ObjectTypeDefinition>(),
        30,
        "WindowEnd");

    /// <summary>
    /// The first object type marked as case identifier, or null if none is marked.
    /// </summary>
    public string? CaseIdentifierObjectType =>
        ObjectTypes.FirstOrDefault(objectType => objectType.IsCaseIdentifier)?.TypeName;
}
