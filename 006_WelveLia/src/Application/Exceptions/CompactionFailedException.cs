/*
 * Reports a failed compaction with HTTP 409 Conflict status. The aggregate and branch ids appear
 * in the message and are also exposed as properties.
 */
using System;
using System.Net;

namespace WelveLia.Application.Exceptions;

public class CompactionFailedException : CustomException
{
    public CompactionFailedException(Guid aggregateId, Guid branchId, string error)
        : base($"Compaction failed for aggregate {aggregateId}, branch {branchId}: {error}",
               statusCode: HttpStatusCode.Conflict)
    {
        AggregateId = aggregateId;
        BranchId = branchId;
    }

    public Guid AggregateId { get; }
    public Guid BranchId { get; }
}
