/*
 * Signals that a business process has no license assigned. It carries the process id and a
 * constant error code that callers can match on.
 */
namespace WelveLia.AI.Services.BusinessProcesses;

public sealed class BusinessProcessLicenseNotAssignedException(
    Guid businessProcessId,
    Exception? innerException = null)
    : InvalidOperationException("Die Geschäftsprozesslizenz ist nicht zugewiesen.", innerException)
{
    public const string ErrorCode = "BusinessProcessLicenseNotAssigned";

    public Guid BusinessProcessId { get; } = businessProcessId;
}
