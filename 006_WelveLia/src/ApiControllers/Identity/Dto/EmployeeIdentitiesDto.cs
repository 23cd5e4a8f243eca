using System.Collections.Generic;

namespace WelveLia.ApiControllers.Identity.Dto
{
    /// <summary>
    /// Employee snapshot data
    /// </summary>
    public sealed record EmployeeSummaryResponse(
        string EmployeeRowId,
        string DisplayName,
        string Email,
        string Position,
        string Department);

    /// <summary>
    /// One identity linked to an employee
    /// </summary>
    public sealed record ExternalIdentityItem(
        string SourceSystem,
        string ExternalId,
        string Status,
        string Method,
        float Confidence,
        string DisplayName,
        string Email);

    /// <summary>
    /// Response for retrieving all identities linked to an employee
    /// </summary>
    public sealed record EmployeeIdentitiesResponse(
        string EmployeeRowId,
        string EmployeeDisplayName,
        IReadOnlyList<ExternalIdentityItem> Identities);
}
