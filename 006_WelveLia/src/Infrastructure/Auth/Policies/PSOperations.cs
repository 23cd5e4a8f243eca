/*
 * Exposes shared operation requirements for create, read and update. Each is tagged with its
 * AllowOperationType so that handlers can test the requested operation.
 */
using Microsoft.AspNetCore.Authorization.Infrastructure;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Infrastructure.Auth.Policies;

/// <summary>
/// Authorization operations for the project's permissions
/// </summary>
public static class PSOperations
{
    /// <summary>
    /// Static fields hold single shared instances; Name is set with nameof, so it always matches
    /// the field name, e.g. Create.
    /// </summary>
    public static SelbeDexOperationRequirement Create = new SelbeDexOperationRequirement
        { Name = nameof(Create), AllowOperationType = AllowOperationType.Create };

    public static SelbeDexOperationRequirement Read = new SelbeDexOperationRequirement
        { Name = nameof(Read), AllowOperationType = AllowOperationType.Read };

    public static SelbeDexOperationRequirement Update = new SelbeDexOperationRequirement
        { Name = nameof(Update), AllowOperationType = AllowOperationType.Update };
}

public class SelbeDexOperationRequirement : OperationAuthorizationRequirement
{
    public AllowOperationType AllowOperationType { get; set; }
}
