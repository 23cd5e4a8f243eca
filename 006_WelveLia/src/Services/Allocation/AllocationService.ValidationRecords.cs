using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Common.Interfaces;
using WelveLia.ViewModels.Allocation;
using System;

namespace WelveLia.Services.Allocation;

public partial class AllocationService : IAllocationService, IScopedService
{
#region Private Classes
    /// <summary>Internal allocation validation entry without OrgUnitPath (for map verification)</summary>
    private record InternalAllocationValidationEntry(
        decimal FteValue,
        Guid MapId,
        string MapTitle,
        LTree ProcessPath,
        byte ProcessLevel
        );

    /// <summary>Internal allocation validation entry with OrgUnitPath</summary>
    private record InternalAllocationValidationEntryWithOrgUnitPath(
        LTree OrgUnitPath,
        decimal FteValue,
        Guid MapId,
        string MapTitle,
        LTree ProcessPath,
        byte ProcessLevel
        ) : InternalAllocationValidationEntry(FteValue, MapId, MapTitle, ProcessPath, ProcessLevel);

    /// <summary>Internal raw allocation validation issue record</summary>
    private record InternalRawAllocationValidationIssue(
        AllocationIssueType IssueType,
        AllocationIssueCode IssueCode,
        LTree OrgUnitPath,
        InternalAllocationValidationEntry Entry = null);
#endregion

}
