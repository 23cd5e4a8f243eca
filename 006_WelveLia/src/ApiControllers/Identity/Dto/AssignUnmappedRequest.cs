/*
 * Carries the employee row identifier for an assignment, plus an optional reason.
 */
namespace WelveLia.ApiControllers.Identity.Dto;

public sealed record AssignUnmappedRequest(string EmployeeRowId, string? Reason);
