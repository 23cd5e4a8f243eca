/*
 * Carries one count for each of five link statuses as a single immutable record.
 */
namespace WelveLia.AI.Services.Identity.Dto;

public sealed record LinkStatusCounters(int SuggestedCount, int ConfirmedCount, int ConflictedCount, int RejectedCount, int RemovedCount);
