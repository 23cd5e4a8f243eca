/*
 * Reads the stored connector row to learn its type, then hands the request to the LDAP or OpenID
 * connector service. Lookups by id map the typed service's result into the matching view model and
 * fill its user count through the shared exclusive-user query. Deletion follows the same dispatch
 * and pairs the outcome with the connector type's name. An unknown id, a type that is neither LDAP
 * nor OpenID, or a null result from the typed service all become a NotFound result.
 */
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Operations;
using WelveLia.ViewModels.Interfaces;
using WelveLia.ViewModels.UserConnectors;

namespace WelveLia.Services;

/// <summary>
/// Dispatches read and delete operations to the LDAP or OpenID user connector service
/// by connector type, and fills the number of users that belong only to a given connector.
/// </summary>
public class UserConnectorService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly IMapper _mapper;

    private readonly IUserConnectorService<LdapUserConnectorDTO> _ldapConnectorService;
    private readonly IUserConnectorService<OpenIdUserConnectorDTO> _openIdConnectorService;

    public UserConnectorService(PSDatabaseContext dbContext,
                                IMapper mapper,
                                IUserConnectorService<LdapUserConnectorDTO> ldapConnectorService,
                                IUserConnectorService<OpenIdUserConnectorDTO> openIdConnectorService)
    {
        _dbContext = dbContext;
        _mapper = mapper;
        _ldapConnectorService = ldapConnectorService;
        _openIdConnectorService = openIdConnectorService;
    }

    /// <summary>
    /// Fills the <see cref="IUserConnectorViewModel.UsersCount"/> for every connector in a
    /// single query, instead of issuing a count per connector.
    /// </summary>
    public async Task FillUsersCountAsync(IReadOnlyCollection<IUserConnectorViewModel> connectors,
                                          CancellationToken cancellationToken)
    {
        // An empty collection returns at once, so no database query is issued.
        if (connectors.Count == 0)
        {
            return;
        }

        // Every connector's id goes into one query, and the returned counts are keyed by connector
        // id.
        var connectorIds = connectors.Select(connector => connector.Id).ToArray();
        var usersCounts = await UserConnectorReferenceQueries.CountUsersExclusiveToConnectorsAsync(
            _dbContext.UserConnectorReferences,
            connectorIds,
            cancellationToken);

        foreach (var connector in connectors)
        {
            // A connector absent from the returned counts gets the default value, for a numeric
            // count zero, so a connector with no exclusive users still has its count set.
            connector.UsersCount = usersCounts.GetValueOrDefault(connector.Id);
        }
    }

    public async Task<IOperationResult<IUserConnectorViewModel>> GetConnectorViewModelByIdAsync(int id,
                                                                                                CancellationToken cancellationToken)
    {
        // This row is read only for its Type, and the typed service then loads the connector again
        // by the same id.
        var userConnector = await _dbContext.UserConnectors
                                            .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

        if (userConnector is null)
        {
            return OperationResult.NotFound<IUserConnectorViewModel>();
        }

        // Ldap is checked first, then OpenId; any other type falls through to the final NotFound.
        if (userConnector.Type == Domain.Core.Identity.Enums.UserConnectorType.Ldap)
        {
            var result = await _ldapConnectorService.GetConnectorByIdAsync(id, cancellationToken);
            // A null from the typed service gives NotFound even though the base row exists.
            if (result is null)
            {
                return OperationResult.NotFound<IUserConnectorViewModel>();
            }

            var viewModel = _mapper.Map<LdapUserConnectorViewModel>(result.Result);
            // The single view model is wrapped in a one-element collection so it takes the same
            // batched count path as a list.
            await FillUsersCountAsync([viewModel], cancellationToken);
            return OperationResult.Success(viewModel);
        }
        else if (userConnector.Type == Domain.Core.Identity.Enums.UserConnectorType.OpenId)
        {
            var result = await _openIdConnectorService.GetConnectorByIdAsync(id, cancellationToken);
            if (result is null)
            {
                return OperationResult.NotFound<IUserConnectorViewModel>();
            }

            var viewModel = _mapper.Map<OpenIdUserConnectorViewModel>(result.Result);
            await FillUsersCountAsync([viewModel], cancellationToken);
            return OperationResult.Success(viewModel);
        }

        // Reached only when the stored type is neither Ldap nor OpenId.
        return OperationResult.NotFound<IUserConnectorViewModel>();
    }

    /// <summary>
    /// The key of the returned pair is the connector type's name, which lets the caller tell which
    /// kind was deleted. The key is null when no row has the given id.
    /// </summary>
    public async Task<KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>> DeleteConnectorAsync(int id,
                                                                                                              CancellationToken cToken = default)
    {
        var userConnector = await _dbContext.UserConnectors.FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (userConnector is not null)
        {
            // Captured from the enum's ToString before the delete call, for example "Ldap" for the
            // LDAP type.
            var userConnectorType = userConnector.Type.ToString();

            if (userConnector.Type == Domain.Core.Identity.Enums.UserConnectorType.Ldap)
            {
                var result = await _ldapConnectorService.DeleteConnectorAsync(id, cToken);
                // A non-null service result becomes Success carrying its Result, and a null one
                // becomes NotFound, both under the same type name.
                return result is not null ?
                    new KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>(userConnectorType, OperationResult.Success(result.Result)) :
                    new KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>(userConnectorType, OperationResult.NotFound<AbstractUserConnectorDTO>());
            }
            else if (userConnector.Type == Domain.Core.Identity.Enums.UserConnectorType.OpenId)
            {
                var result = await _openIdConnectorService.DeleteConnectorAsync(id, cToken);
                return result is not null ?
                    new KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>(userConnectorType, OperationResult.Success(result.Result)) :
                    new KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>(userConnectorType, OperationResult.NotFound<AbstractUserConnectorDTO>());
            }

            // An existing row of another type still reports its type name, but with NotFound.
            return new KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>(userConnectorType, OperationResult.NotFound<AbstractUserConnectorDTO>());
        }
        // A null key separates a missing row from a typed-service failure, which always carries a
        // type name.
        return new KeyValuePair<string, IOperationResult<AbstractUserConnectorDTO>>(null, OperationResult.NotFound<AbstractUserConnectorDTO>());
    }
}
