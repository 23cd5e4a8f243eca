/*
 * Builds BranchInfo records for three cases: a new root draft branch, a fork nested under an
 * existing branch path, and a published branch added to given path parts. Each method stamps
 * CreatedAt from the injected clock, writes GUID text into Path with hyphens turned into
 * underscores, logs the record at debug level and returns it. Nothing is saved here; callers
 * persist the result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Branch;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Domain.Common.Extensions;

namespace WelveLia.Services.ProcessModeling.Branch;

public class BranchInfoFactory : IBranchInfoFactory
{
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<BranchInfoFactory> _logger;

    public BranchInfoFactory(IDateTimeProvider dateTimeProvider, ILogger<BranchInfoFactory> logger)
    {
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
    }

    /// <summary>
    /// A draft is a root branch. Its path is only its own id, it forks at version 0, it starts at
    /// variant 1 and it has no parent.
    /// </summary>
    public BranchInfo CreateNewDraftBranchInfo(Guid branchId, Guid forAggregateId)
    {
        var branch = new BranchInfo
        {
            Id = branchId,
            Path = branchId.ToString().Replace('-', '_'),
            MapId = forAggregateId,
            ForkedAtVersion = 0,
            CreatedAt = _dateTimeProvider.UtcNow,
            Variant = 1,
            ParentBranchId = null
        };
        _logger.LogDebug("Created new draft branch info: {BranchInfo}", branch);
        return branch;
    }

    public BranchInfo CreateForkBranchInfo(Guid newBranchId, Guid aggregateId, Guid? parentBranchId, LTree parentPath, long forkedAtVersion, long variant)
    {
        // The new id is added to the parent's path through LTree.Concat, and the hyphen
        // replacement then runs over the whole path text, so the parent's labels are changed as
        // well.
        var newPath = parentPath.Concat(newBranchId);
        var branch = new BranchInfo
        {
            Id = newBranchId,
            Path = newPath.ToString().Replace('-', '_'),
            MapId = aggregateId,
            ForkedAtVersion = forkedAtVersion,
            CreatedAt = _dateTimeProvider.UtcNow,
            Variant = variant,
            ParentBranchId = parentBranchId
        };
        _logger.LogDebug("Created fork branch info: {BranchInfo}", branch);
        return branch;
    }

    public BranchInfo CreatePublishBranchInfo(Guid newBranchId, Guid aggregateId, List<string> parentBranchPathParts, Guid? parentBranchId = null, long forkedAtVersion = 0)
    {
        // ToList copies the caller's list, so adding the new part leaves that list unchanged. For
        // example, parts [a, b] give the path "a.b.<new id with underscores>"; an empty list gives
        // just the new id.
        var pathParts = parentBranchPathParts.ToList();
        pathParts.Add(newBranchId.ToString().Replace('-', '_'));
        var pathString = string.Join('.', pathParts);

        var branch = new BranchInfo
        {
            Id = newBranchId,
            Path = pathString,
            MapId = aggregateId,
            ForkedAtVersion = forkedAtVersion,
            CreatedAt = _dateTimeProvider.UtcNow,
            Variant = 1,
            ParentBranchId = parentBranchId
        };
        _logger.LogDebug("Created publish branch info: {BranchInfo}", branch);
        return branch;
    }
}
