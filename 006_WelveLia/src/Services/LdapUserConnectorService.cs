using Microsoft.Extensions.DependencyInjection;
using Mapster;
using Microsoft.EntityFrameworkCore;
using MapsterMapper;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Models.Audit;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Services.Core.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Identity.UserCrud;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared;
using WelveLia.Shared.Operations;
using WelveLia.ViewModels.Paginator;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WelveLia.Services;

/// <summary>
/// Сервис коннектора на основе LDAP
/// </summary>
public sealed class LdapUserConnectorService(
	PSDatabaseContext dbContext, 
	IMapper mapper, 
	ISecurityAuditService securityAuditService,
	IStringLocalizer<SharedResource> localizer,
    IUserCrudService userCrudService,
	IAccessPolicyService accessPolicyService,
	IServiceProvider services
) : IUserConnectorService<LdapUserConnectorDTO>
{
	private readonly PSDatabaseContext dbContext = dbContext;
	private readonly IMapper mapper = mapper;
	private readonly ISecurityAuditService securityAuditService = securityAuditService;
	private readonly IStringLocalizer<SharedResource> localizer = localizer;
    private readonly IUserCrudService userCrudService = userCrudService;
    private readonly IAccessPolicyService accessPolicyService = accessPolicyService;

	#region Default

	/// <summary>
	/// Проверяет подключение к LDAP с заданными настройками (the provider is resolved here: it takes this service itself)
	/// </summary>
	public Task<IOperationResult> CheckConnectionAsync(LdapUserConnectorDTO settings, CancellationToken cToken = default)
		=> services.GetRequiredService<ILdapProvider>().CheckConnectionAsync(settings, cToken);

    /// <summary>
    /// Получить количество коннекторов
    /// </summary>
    /// <param name="cToken"></param>
    /// <returns></returns>
	public async Task<IOperationResult<int>> GetConnectorsCountAsync(CancellationToken cToken = default)
    {
        try
        {
            // Only LDAP connectors are counted, and each id is counted once.
            var resultCount = await dbContext.UserConnectors.Where(w => w.Type == UserConnectorType.Ldap).Select(x => x.Id).Distinct()
                                                            .CountAsync(cToken);
            return OperationResult.Success(resultCount);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the count is returned as 0 with an Abort status.
            return OperationResult.Abort(0);
        }
        catch (Exception e)
        {
            return OperationResult.Error<int>(e);
        }
    }

	/// <summary>
	/// Проверяет, активен ли хотя бы один LDAP-коннектор
	/// </summary>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default)
        => dbContext.UserConnectors.AnyAsync(x => x.Type == UserConnectorType.Ldap && x.IsEnabled, cToken);
    
    /// <summary>
    /// Получить все коннекторы
    /// </summary>
    /// <param name="paginator"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public async Task<IOperationResult<IEnumerable<LdapUserConnectorDTO>>> GetAllConnectorsAsync(BasePaginator paginator, CancellationToken cToken = default)
	{
		try
		{
			CancellationTokenHelper.CheckCancellationRequest(cToken);
			var query = dbContext.LdapUserConnectorSettings.Include(x => x.Connector).ThenInclude(x => x.LoadScheduler).AsQueryable();

			if (!string.IsNullOrEmpty(paginator.SearchText))
			{
				// The search text is escaped, so it is matched as plain text against both name and
				// description, ignoring case.
				query = query.Where(x => Regex.IsMatch(x.Connector.Name, Regex.Escape(paginator.SearchText), RegexOptions.IgnoreCase) ||
				                         Regex.IsMatch(x.Connector.Description, Regex.Escape(paginator.SearchText), RegexOptions.IgnoreCase));
			}
			
			CancellationTokenHelper.CheckCancellationRequest(cToken);
			var resultList = await query.ToListAsync(cToken);
			if (resultList is not null && resultList.Count > 0)
			{
				CancellationTokenHelper.CheckCancellationRequest(cToken);
				// Ordering runs in memory after the full match list is loaded. Name prefix matches
				// come first, then name substring, then description prefix and substring, then
				// higher Id. These string checks are case-sensitive, and a null description sorts
				// after a match. No search text is taken as an empty one, which every string holds.
				var searchText = paginator.SearchText ?? string.Empty;
				resultList = resultList.OrderByDescending(x => x.Connector.Name.StartsWith(searchText))
                                      .ThenByDescending(x => x.Connector.Name.Contains(searchText))
                                      .ThenByDescending(x => x.Connector.Description?.StartsWith(searchText))
                                      .ThenByDescending(x => x.Connector.Description?.Contains(searchText))
                                      .ThenByDescending(x => x.Connector.Id)
				                      .Skip(paginator.Pager.CountOnPage * (paginator.Pager.CurrentPage - 1))
				                      .Take(paginator.Pager.CountOnPage).ToList();
			}

			// An empty result is reported as NotFound, not as an empty success.
			return resultList is not null && resultList.Count == 0
				? OperationResult.NotFound<IEnumerable<LdapUserConnectorDTO>>()
				: OperationResult.Success(mapper.Map<IEnumerable<LdapUserConnectorDTO>>(resultList));
		}
		catch (OperationCanceledException)
		{
			return OperationResult.Abort<IEnumerable<LdapUserConnectorDTO>>();
		}
	}

	/// <summary>
	/// Получить настройки коннектора по ID
	/// </summary>
    /// <param name="id"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
	public async Task<IOperationResult<LdapUserConnectorDTO>> GetConnectorByIdAsync(int id, CancellationToken cToken = default)
	{
		try
		{
			var result = await dbContext.LdapUserConnectorSettings.Include(x => x.Connector).ThenInclude(x => x.LoadScheduler)
                                        .Where(x => x.Connector.Id == id).FirstOrDefaultAsync(cToken);
			// Mapping runs before the null check, and the mapped value is used only when a row was
			// found.
			var mappedResult = mapper.Map<LdapUserConnectorSetting, LdapUserConnectorDTO>(result);

			return result is null
				? OperationResult.NotFound<LdapUserConnectorDTO>()
				: OperationResult.Success(mappedResult);
		}
		catch (OperationCanceledException)
		{
			return OperationResult.Abort<LdapUserConnectorDTO>();
		}
	}

    /// <summary>
    /// Возвращает массив ID юзеров, которые находятся только в одном коннекторе, после чего уже их можно удалить
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
	private async Task<string[]> GetNotDuplicatedUserIdsInConnectorAsync(int id, CancellationToken cToken)
    {
        // Only users referenced by this connector alone are returned. Users also imported by
        // another connector are kept.
        var result = UserConnectorReferenceQueries.SelectUserIdsExclusiveToConnector(dbContext.UserConnectorReferences, id);
        return await result.ToArrayAsync(cToken);
    }

	/// <summary>
	/// Получить настройки коннектора по ID созданных ими юзеров
	/// </summary>
    /// <param name="userId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
	public async Task<IOperationResult<LdapUserConnectorDTO>> GetUserConnectorByUserIdAsync(string userId, CancellationToken cToken = default)
	{
		try
		{
			var findId = await dbContext.UserConnectorReferences.Include(x => x.Connector)
				.Where(x => x.Connector.IsEnabled && x.UserId == userId).Select(x => x.Connector.Id).FirstOrDefaultAsync(cToken);
			// FirstOrDefaultAsync returns 0 for an int when nothing matches, so a non-positive id
			// means the user has no enabled connector. If several enabled connectors imported the
			// user, which one is returned is not fixed by any ordering.
			if (findId <= 0)
				return OperationResult.NotFound<LdapUserConnectorDTO>();
			
			var result = await dbContext.LdapUserConnectorSettings.Include(x => x.Connector).FirstOrDefaultAsync(x => x.Connector.Id == findId, cToken);
			return result is null
				? OperationResult.NotFound<LdapUserConnectorDTO>()
				: OperationResult.Success(mapper.Map<LdapUserConnectorDTO>(result));
		}
		catch (OperationCanceledException)
		{
			return OperationResult.Abort<LdapUserConnectorDTO>();
		}
		catch (Exception e)
		{
			return OperationResult.Error<LdapUserConnectorDTO>(e);
		}
	}
	
	/// <summary>
	/// Создать коннектор
	/// </summary>
    /// <param name="value"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
	public async Task<IOperationResult<LdapUserConnectorDTO>> CreateConnectorAsync(LdapUserConnectorDTO value, CancellationToken cToken = default)
	{
        var cronSettings = value.CronSettings;
        LdapUserConnectorSetting finalResult;
		try
		{
			// The name must be unique across connectors of every type, not only LDAP. Connector is
			// assumed non-null.
			var existConnector = await dbContext.UserConnectors.AnyAsync(x => x.Name == value.Connector!.Name, cToken);
			if (existConnector)
				return OperationResult.Error<LdapUserConnectorDTO>(new UserConnectorDuplicateException());
			
            var mapped = mapper.Map<LdapUserConnectorSetting>(value);
            var result = await dbContext.LdapUserConnectorSettings.AddAsync(mapped, cToken);
            finalResult = result.Entity;

            if (cronSettings is not null)
            {
                var loadScheduler = mapper.Map<UserConnectorLoadScheduler>(value.CronSettings)!;
                // The schedule is linked through the navigation to the connector being added, so
                // both get saved in the same SaveChanges.
                loadScheduler.UserConnector = finalResult.Connector;
                dbContext.UserConnectorLoadSchedulers.Add(loadScheduler);
            }
            await dbContext.SaveChangesAsync(cToken);
		}
		catch (OperationCanceledException)
		{
			return OperationResult.Abort<LdapUserConnectorDTO>(null);
		}
		catch (Exception e)
		{
			return OperationResult.Error<LdapUserConnectorDTO>(e);
		}

		// Auditing happens only after a successful save. It is outside the try, so an audit
		// failure is thrown instead of becoming an Error result.
		var mappedResult = mapper.Map<LdapUserConnectorDTO>(finalResult);
        await LogAuditEvent(null, value, SecurityLoggableAction.LdapConnectionCreated);
		return OperationResult.Success(mappedResult);
	}

	/// <summary>
	/// Обновить коннектор
	/// </summary>
    /// <param name="id"></param>
    /// <param name="value"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
	public async Task<IOperationResult<LdapUserConnectorDTO>> UpdateConnectorAsync(int id, LdapUserConnectorDTO value, CancellationToken cToken = default)
	{
		var cronSettings = value.CronSettings;
		// This lookup is outside the try, so a missing id or a cancellation here reaches the
		// caller as an exception instead of an operation result.
		var existing = await dbContext.LdapUserConnectorSettings.Include(x => x.Connector).ThenInclude(x => x.LoadScheduler)
			.FirstAsync(f => f.Connector.Id == id, cToken);
		// This snapshot is taken before mapper.Map overwrites the tracked entity, so the audit
		// diff compares the stored state with the incoming one.
		var oldConnector = mapper.Map<LdapUserConnectorDTO>(existing);

		try
		{
			var connector = existing.Connector;
			if (connector is null)
				return OperationResult.NotFound<LdapUserConnectorDTO>();
			
			if (connector.Type != UserConnectorType.Ldap)
				return OperationResult.Error<LdapUserConnectorDTO>(new Exception(localizer["TypeImmutable"].ToString()));
			
			// The DTO's id is the connector's; the settings row keeps its own key.
			mapper.Map(value with { Id = existing.Id }, existing);
			dbContext.LdapUserConnectorSettings.Update(existing);

			if (cronSettings is not null)
            {
                var dbConnector = connector;
                // A connector without a schedule gets a new one when cron settings arrive. With
                // null cron settings, any existing schedule is left as it is.
                dbConnector.LoadScheduler ??= new UserConnectorLoadScheduler();
                mapper.Map(cronSettings, dbConnector.LoadScheduler);
                dbContext.UserConnectors.Update(dbConnector);
            }
            await dbContext.SaveChangesAsync(cToken);
		}
		catch (OperationCanceledException)
		{
			return OperationResult.Abort<LdapUserConnectorDTO>(null);
		}
		catch (Exception e)
		{
			return OperationResult.Error<LdapUserConnectorDTO>(e);
		}

        await LogAuditEvent(oldConnector, value, SecurityLoggableAction.LdapConnectionEdited);
		return OperationResult.Success(mapper.Map<LdapUserConnectorDTO>(existing));
	}

    /// <summary>
    /// Залогать событие в аудит
    /// </summary>
    /// <param name="oldValue"></param>
    /// <param name="newValue"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    private Task LogAuditEvent(LdapUserConnectorDTO? oldValue, LdapUserConnectorDTO newValue, SecurityLoggableAction action)
    {
        // An insert records every parameter as initial. An edit records only the parameters that
        // differ from the old value.
        var changes = oldValue is null 
            ? mapper.Map<LdapUserConnectorDTO>(newValue).BuildInitialParameters().ToList() 
            : mapper.Map<LdapUserConnectorDTO>(oldValue).ShowDifferenceWithDto(newValue).ToList();

        JsonObject payload = new();
        JsonObject currentValue = new();
        JsonObject? previousValue = new();
        foreach (var item in changes)
        {
            // Each parameter name is a JSON key, so a repeated name keeps the last item's values.
            payload[item.ParameterName] = item.Value!;
            currentValue[item.ParameterName] = item.NewValue;
            previousValue[item.ParameterName] = item.OldValue;
        }

        // Every connector change is logged under the fixed resource id "ldap", whatever the
        // connector's own id is.
        SecurityLogArguments<SecurityLoggableAction> opts = new()
        {
            Action = action, ActionResult = AuditOperationResult.Success, 
            Resource = "UserConnector", ResourceId = "ldap", 
            Payload = payload, CurrentValue = currentValue, PreviousValue = previousValue
        };
        return securityAuditService.LogWarning(opts);
    }

    /// <summary>
    /// Удалить коннектор
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public async Task<IOperationResult<LdapUserConnectorDTO>> DeleteConnectorAsync(int id, CancellationToken cToken = default)
    {
        LdapUserConnectorSetting? result;
        try
        {
            result = await dbContext.LdapUserConnectorSettings.Include(x => x.Connector).ThenInclude(x => x.LoadScheduler)
                                        .Where(x => x.Connector.Id == id).FirstOrDefaultAsync(cToken);
            if (result is null)
                return OperationResult.NotFound<LdapUserConnectorDTO>();
            // The answer is mapped before the saves below: after them the settings no longer hold their connector.
            var deleted = mapper.Map<LdapUserConnectorDTO>(result);
            
            // The exclusive user ids must be read before the references are removed, because the
            // query works from those references. The references go before the users: a user that a
            // reference still names cannot be deleted (the reference's foreign key).
            var deleteIds = await GetNotDuplicatedUserIdsInConnectorAsync(id, cToken);
            var userConnectors = await dbContext.UserConnectorReferences
                                                .Where(f => f.Connector.Id == result.Connector.Id).ToListAsync(cToken);
            dbContext.UserConnectorReferences.RemoveRange(userConnectors);
            await dbContext.SaveChangesAsync(cToken);
            foreach (var deleteId in deleteIds)
            {
                try
                {
                    await this.userCrudService.Delete(deleteId, this.accessPolicyService, cToken);
                }
                catch (NotFoundException) {}
            }
            
            // The settings and the connector itself are removed together in the SaveChanges below.
            dbContext.LdapUserConnectorSettings.Remove(result);
            dbContext.UserConnectors.Remove(result.Connector);
            await dbContext.SaveChangesAsync(cToken);
            return OperationResult.Success(deleted);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<LdapUserConnectorDTO>(null);
        }
        catch (Exception e)
        {
            return OperationResult.Error<LdapUserConnectorDTO>(e);
        }
    }

    #endregion

    #region References

    /// <summary>
    /// Проверка складывать юзера в определенный коннектор
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="connectorId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, CancellationToken cToken = default)
        => dbContext.UserConnectorReferences.AnyAsync(x => x.UserId.ToLower() == userId.ToLower() && x.Connector.Id == connectorId, cToken);
    
    /// <summary>
    /// Добавляет запись в хранилище пользователей, которые вносились коннектором
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="connectorId"></param>
    /// <param name="afterSaveChanges"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public async Task<IOperationResult<bool>> AddUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges = true, CancellationToken cToken = default)
    {
        try
        {
            // This check reads the database only. References added earlier with afterSaveChanges
            // false and not yet saved are not seen.
            var isDuplicateExists = await dbContext.UserConnectorReferences.AnyAsync(x => x.UserId == userId && x.Connector.Id == connectorId, cToken);
            if (isDuplicateExists)
                return OperationResult.Error<bool>(new UserConnectorReferenceExistsException());
            
            var connector = await dbContext.UserConnectors.FirstOrDefaultAsync(x => x.Id == connectorId, cToken);
            if (connector is null)
                return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException());
            
            // Id 0 leaves key generation to the database.
            await dbContext.UserConnectorReferences.AddAsync(new UserConnectorReference { Id = 0, UserId = userId, Connector = connector }, cToken);
            // With false, the reference stays pending in the context until the caller saves, which
            // lets several changes go into one SaveChanges.
            if (afterSaveChanges)
                await dbContext.SaveChangesAsync(cToken);
            
            return OperationResult.Success(true);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<bool>(false);
        }
    }

    /// <summary>
    /// Удаляет запись из хранилища пользователей, которые вносились коннектором
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="connectorId"></param>
    /// <param name="afterSaveChanges"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public async Task<IOperationResult<bool>> DeleteUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges = true, CancellationToken cToken = default)
    {
        try
        {
            var reference = await dbContext.UserConnectorReferences.FirstOrDefaultAsync(x => x.UserId == userId && 
                                                                                             x.Connector.Id == connectorId, cToken);
            // A missing reference reports the not-found-connector error as well.
            if (reference is null)
                return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException());
            
            dbContext.UserConnectorReferences.Remove(reference);
            // As with adding, false defers the removal to the caller's SaveChanges.
            if (afterSaveChanges)
                await dbContext.SaveChangesAsync(cToken);
            
            return OperationResult.Success(true);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<bool>(false);
        }
    }

    #endregion

    /// <summary>
    /// Список активных коннекторов
    /// </summary>
    /// <param name="cToken"></param>
    /// <returns></returns>
    public async Task<IOperationResult<IEnumerable<LdapUserConnectorDTO>>> GetActiveConnectorsAsync(CancellationToken cToken = default)
    {
        try
        {
            // Only enabled connectors are loaded, and an empty list is reported as NotFound.
            var resultList = await dbContext.LdapUserConnectorSettings.Include(x => x.Connector)
                .Where(w => w.Connector.IsEnabled).ToListAsync(cToken);
            return resultList is not null && resultList.Count == 0
                ? OperationResult.NotFound<IEnumerable<LdapUserConnectorDTO>>()
                : OperationResult.Success(mapper.Map<IEnumerable<LdapUserConnectorSetting>, IEnumerable<LdapUserConnectorDTO>>(resultList!));
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<IEnumerable<LdapUserConnectorDTO>>();
        }
    }
}
