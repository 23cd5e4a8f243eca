using WelveLia.Common.Interfaces;
using WelveLia.Models.Audit;

namespace WelveLia.Services.Interfaces.Audit;

/// <summary>
/// Implements IScopedService. The log methods are generic over an action enum (struct, Enum
/// constraint), so each audit area can supply its own action enum without changing this contract.
/// </summary>
public interface ISecurityAuditService : IScopedService
{
    /// <summary>
    /// Retrieves a paginated list of security audit records based on the specified request parameters.
    /// </summary>
    Task<AuditSecurityRecordsResponse> GetSecurityRecords(AuditSecurityRecordsRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an informational message with the specified arguments.
    /// </summary>
    Task LogInfo<TAction>(SecurityLogArguments<TAction> arguments, CancellationToken cancellationToken = default) where TAction : struct, Enum;

    /// <summary>
    /// Logs a warning message with the specified arguments.
    /// </summary>
    Task LogWarning<TAction>(SecurityLogArguments<TAction> arguments, CancellationToken cancellationToken = default) where TAction : struct, Enum;

    /// <summary>
    /// Logs an error message with the specified arguments.
    /// </summary>
    Task LogError<TAction>(SecurityLogArguments<TAction> arguments, CancellationToken cancellationToken = default) where TAction : struct, Enum;
}
