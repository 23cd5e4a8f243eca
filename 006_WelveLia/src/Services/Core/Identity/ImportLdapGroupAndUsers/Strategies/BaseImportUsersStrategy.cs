/*
 * Gives each step of a user import strategy a default that does no work and returns an already
 * completed success for that step. A concrete strategy overrides only the steps it needs and ends
 * each successful override by calling the base method for its result. GetResult stays abstract, so
 * each concrete strategy must supply the imported user.
 */
using WelveLia.Infrastructure.Identity;
using WelveLia.Shared.Enums;

using WelveLia.Shared.Interfaces.Common;
using WelveLia.Shared.Interfaces.Services;

using WelveLia.Shared.Operations;

namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Strategies;

public abstract class BaseImportUsersStrategy : IImportUsersStrategy<ResultImportUserStrategy>, IGetResult<IOperationResult<ApplicationUser>> {
    
    public abstract IOperationResult<ApplicationUser> GetResult();

    /// <summary>
    /// Each default pairs its own ImportUserOperationEnum value with true; a failing override
    /// builds its own result instead of calling base.
    /// </summary>
    public virtual Task<ResultImportUserStrategy> DoImportEvvivioUserAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportEvvivioUser, true));
    }

    public virtual Task<ResultImportUserStrategy> DoImportGroupsUserAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportGroupUser, true));
    }

    public virtual Task<ResultImportUserStrategy> DoImportLoginAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportLogin, true));
    }

    public virtual Task<ResultImportUserStrategy> DoImportAuthClaimAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportAuthClaim, true));
    }

    public virtual Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportExternalHierarchy, true));
    }

    public virtual Task<ResultImportUserStrategy> DoImportExternalNameAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportExternalName, true));
    }

    public virtual Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportReferencesConnector, true));
    }
    public virtual Task<ResultImportUserStrategy> DoImportActivateUserAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportActivateUser, true));
    }

    /// <summary>
    /// Protected, so only derived strategies can construct it.
    /// </summary>
    protected BaseImportUsersStrategy(){}
}
