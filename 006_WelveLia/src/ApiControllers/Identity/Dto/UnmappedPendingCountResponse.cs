/*
 * Wraps a single pending count as a response object.
 */
namespace WelveLia.ApiControllers.Identity.Dto;

public sealed record UnmappedPendingCountResponse(int PendingCount);
