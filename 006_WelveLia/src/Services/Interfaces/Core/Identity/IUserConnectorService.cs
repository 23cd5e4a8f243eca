using WelveLia.Shared.Operations;
using WelveLia.ViewModels.Paginator;

namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>
/// Generic over the connector settings type. Connector ids are ints, while user ids are strings.
/// Most members report through IOperationResult. IsAnyConnectorEnabledAsync and
/// IsUserConnectorReferencesExistsAsync return plain bools. GetAllConnectorsAsync is paged through
/// BasePaginator, while GetActiveConnectorsAsync takes no paginator and returns every match. The
/// two reference methods take an afterSaveChanges flag that has no default, so each caller must
/// choose a value.
/// </summary>
public interface IUserConnectorService<T>
{
    /// <summary>
    /// Checks if any user connector is enabled.
    /// </summary>
    Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default);

    /// <summary>
    /// Returns the number of user connectors.
    /// </summary>
    Task<IOperationResult<int>> GetConnectorsCountAsync(CancellationToken cToken = default);

    /// <summary>
    /// Returns the user connector by user ID.
    /// </summary>
    Task<IOperationResult<T>> GetUserConnectorByUserIdAsync(string userId, CancellationToken cToken = default);

    /// <summary>
    /// Returns all user connectors.
    /// </summary>
    Task<IOperationResult<IEnumerable<T>>> GetAllConnectorsAsync(BasePaginator paginator, CancellationToken cToken = default);

    /// <summary>
    /// Returns the user connector by id.
    /// </summary>
    Task<IOperationResult<T>> GetConnectorByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Creates new user connector.
    /// </summary>
    Task<IOperationResult<T>> CreateConnectorAsync(T value, CancellationToken cToken = default);

    /// <summary>
    /// Updates user connector.
    /// </summary>
    Task<IOperationResult<T>> UpdateConnectorAsync(int id, T value, CancellationToken cToken = default);

    /// <summary>
    /// Deletes user connector.
    /// </summary>
    Task<IOperationResult<T>> DeleteConnectorAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Checks if the user connector reference exists.
    /// </summary>
    Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, CancellationToken cToken = default);

    /// <summary>
    /// Adds the user connector reference.
    /// </summary>
    Task<IOperationResult<bool>> AddUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges, CancellationToken cToken = default);

    /// <summary>
    /// Deletes the user connector reference.
    /// </summary>
    Task<IOperationResult<bool>> DeleteUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges, CancellationToken cToken = default);

    /// <summary>
    /// Returns all active user connectors.
    /// </summary>
    Task<IOperationResult<IEnumerable<T>>> GetActiveConnectorsAsync(CancellationToken cToken = default);

    /// <summary>
    /// Checks the user connector connection by settings.
    /// </summary>
    Task<IOperationResult> CheckConnectionAsync(T settings, CancellationToken cToken = default);
}
