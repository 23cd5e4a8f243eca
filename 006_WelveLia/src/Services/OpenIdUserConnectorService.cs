/*
 * Manages OpenID user connectors in the database through EF Core: counting, listing, paging,
 * creating, updating and deleting them, linking users to them, and probing the provider. Each
 * connector is an OpenIdUserConnectorSetting row joined to a UserConnector row, and lookups by id
 * match the connector's id rather than the settings row's id. Create and update allow only one
 * connector with forced redirect, and they check claim mappings against the provider's metadata,
 * which is fetched over HTTP before anything is saved. Delete removes the users returned for the
 * connector, then its references, settings and connector row. Most failures come back as operation
 * results, though several methods let database exceptions propagate.
 */
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Identity.UserCrud;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.ViewModels.Paginator;
using System.Text.RegularExpressions;

namespace WelveLia.Services
{
	public sealed class OpenIdUserConnectorService : IUserConnectorService<OpenIdUserConnectorDTO>
	{
		IMapper mapper;
		PSDatabaseContext dbContext;
		/// <summary>
		/// Used to build OpenID clients from a connector's Url, both for connection checks and for
		/// claim validation.
		/// </summary>
		IHttpClientFactory httpClientFactory;
		IStringLocalizer<SharedResource> localizer;
		IUserCrudService userCrudService;
		/// <summary>
		/// Not used directly; it is handed to userCrudService.Delete when a connector's users are
		/// removed.
		/// </summary>
		IAccessPolicyService accessPolicyService;

		public OpenIdUserConnectorService(
			IMapper mapper, 
			PSDatabaseContext dbContext, 
			IHttpClientFactory httpClientFactory, 
			IStringLocalizer<SharedResource> localizer, 
			IUserCrudService userCrudService,
			IAccessPolicyService accessPolicyService)
		{
			this.mapper = mapper;
			this.dbContext = dbContext;
			this.httpClientFactory = httpClientFactory;
			this.localizer = localizer;
			this.userCrudService = userCrudService;
			this.accessPolicyService = accessPolicyService;
		}

		public async Task<IOperationResult<int>> GetConnectorsCountAsync(CancellationToken cToken = default)
		{
			try
			{
				// Distinct over Id counts each OpenId-typed connector row once.
				var result = await dbContext.UserConnectors
					.Where(w => w.Type == UserConnectorType.OpenId)
					.Select(x => x.Id)
					.Distinct()
					.CountAsync(cToken);
				return OperationResult.Success(result);
			}
			catch (Exception ex)
			{
				return OperationResult.Error<int>(ex);
			}
			
		}

		public async Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default)
		{
			// Unlike the count, this has no try block, so a database failure throws instead of
			// returning an error result.
			return await dbContext.UserConnectors.AnyAsync(x => x.Type == UserConnectorType.OpenId && x.IsEnabled, cToken);
		}

		public async Task<IOperationResult<IEnumerable<OpenIdUserConnectorDTO>>> GetAllConnectorsAsync(BasePaginator paginator, CancellationToken cToken = default)
		{
			// The database ordering by name only survives as a tie-breaker when a paginator is
			// given, because the in-memory sort below is stable.
			IQueryable<OpenIdUserConnectorSetting> rawData = dbContext.OpenIdUserConnectorSettings
				.Include(x => x.Connector)
				.OrderBy(o => o.Connector.Name)
				.AsQueryable();

			//Фильтрация

			if (paginator != null && !string.IsNullOrEmpty(paginator.SearchText))
			{
				// Npgsql turns Regex.IsMatch into a PostgreSQL case-insensitive regex match; SearchText
				// is escaped, so it is matched as literal text.
				rawData = rawData
					.Where(x => Regex.IsMatch(x.Connector.Name, Regex.Escape(paginator.SearchText), RegexOptions.IgnoreCase) || Regex.IsMatch(x.Connector.Description, Regex.Escape(paginator.SearchText), RegexOptions.IgnoreCase));
			}

			// The whole filtered set is loaded into memory here, and ranking and paging both run
			// on the client.
			List<OpenIdUserConnectorSetting> linqTmp = await rawData.ToListAsync(cToken);

			if (linqTmp != null && linqTmp.Count > 0 && paginator != null)
			{
				// This changes the caller's paginator. With an empty string every StartsWith and
				// Contains is true, so all rows tie and keep name order.
				paginator.SearchText ??= string.Empty;
				// Name prefix matches rank first, then name substrings, then description prefix
				// and substring. These checks are case-sensitive, unlike the filter. Searching
				// "ab" puts "abc" before "xabc". Null descriptions yield null, which sorts below
				// false when descending. With CountOnPage 10 and CurrentPage 3, rows 21–30 are
				// kept.
				linqTmp = linqTmp
					.OrderByDescending(x => x.Connector.Name.StartsWith(paginator.SearchText))
					.ThenByDescending(x => x.Connector.Name.Contains(paginator.SearchText))
					.ThenByDescending(x => x.Connector.Description?.StartsWith(paginator.SearchText))
					.ThenByDescending(x => x.Connector.Description?.Contains(paginator.SearchText))
					.Skip(paginator.Pager.CountOnPage * (paginator.Pager.CurrentPage - 1))
					.Take(paginator.Pager.CountOnPage).ToList();
			}

			// An empty result, including a page past the end, is reported as NotFound rather than
			// as an empty success.
			return linqTmp?.Count == 0
				? OperationResult.NotFound(default(IEnumerable<OpenIdUserConnectorDTO>))
				: OperationResult.Success(mapper.Map<IEnumerable<OpenIdUserConnectorSetting>, IEnumerable<OpenIdUserConnectorDTO>>(linqTmp));
		}

		public async Task<IOperationResult<IEnumerable<OpenIdUserConnectorDTO>>> GetActiveConnectorsAsync(CancellationToken cToken = default)
		{
			var linqTmp = await dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector).Where(w => w.Connector.IsEnabled).ToListAsync(cToken);

			return linqTmp?.Count == 0
				? OperationResult.NotFound(default(IEnumerable<OpenIdUserConnectorDTO>))
				: OperationResult.Success(mapper.Map<IEnumerable<OpenIdUserConnectorSetting>, IEnumerable<OpenIdUserConnectorDTO>>(linqTmp));
		}

		public async Task<IOperationResult<OpenIdUserConnectorDTO>> GetConnectorByIdAsync(int id, CancellationToken cToken = default)
		{
			var linqTmp = await dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector).Where(x => x.Connector.Id == id).FirstOrDefaultAsync(cToken);

			return linqTmp == null ? OperationResult.NotFound<OpenIdUserConnectorDTO>() : OperationResult.Success(mapper.Map<OpenIdUserConnectorSetting, OpenIdUserConnectorDTO>(linqTmp));
		}

		async Task<string[]> GetNotDuplicatedUserIdsInConnectorAsync(int id, CancellationToken cToken)
		{
			return await dbContext.UserConnectorReferences.SelectUserIdsExclusiveToConnector(id).ToArrayAsync(cToken);
		}

		public async Task<IOperationResult<OpenIdUserConnectorDTO>> GetUserConnectorByUserIdAsync(string userId, CancellationToken cToken = default)
		{
			try
			{
				// With no matching reference, FirstOrDefault yields 0, which the check below
				// treats as not found. If the user is linked to several enabled connectors, an
				// arbitrary one is taken because there is no ordering.
				var findId = await dbContext.UserConnectorReferences.Include(x => x.Connector)
					.Where(x => x.Connector.IsEnabled && x.UserId == userId)
					.Select(x => x.Connector.Id)
					.FirstOrDefaultAsync(cToken);

				if (findId <= 0)
					return OperationResult.NotFound<OpenIdUserConnectorDTO>();

				var linqTmp = await dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector).Where(x => x.Connector.Id == findId).FirstOrDefaultAsync(cToken);

				return linqTmp == null ? OperationResult.NotFound<OpenIdUserConnectorDTO>() : OperationResult.Success(mapper.Map<OpenIdUserConnectorDTO>(linqTmp));
			}
			catch (Exception ex)
			{
				return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
			}
		}

		public async Task<IOperationResult<OpenIdUserConnectorDTO>> CreateConnectorAsync(OpenIdUserConnectorDTO value, CancellationToken cToken = default)
		{
			// Names must be unique across connectors of every type. The comparison is exact, and
			// this check runs outside the try, so a database error here throws.
			if (await dbContext.UserConnectors.AnyAsync(x => x.Name == value.Connector.Name, cToken))
			{
				return OperationResult.Error<OpenIdUserConnectorDTO>(new UserConnectorDuplicateException());
			}

			OpenIdUserConnectorSetting created;

			try
			{
				// Only one connector may force a redirect, so any existing one blocks a new
				// connector that asks for it.
				if (value.UseForceRedirect && dbContext.OpenIdUserConnectorSettings.Any(a => a.UseForceRedirect))
				{
					return OperationResult.Error<OpenIdUserConnectorDTO>(new Exception("Other Open ID connector uses forced redirect"));
				}
				// A claims mismatch throws, and the catch below turns it into an error result
				// before anything is added.
				await ValidateClaimsMappingAsync(value, cToken);

				var model = mapper.Map<OpenIdUserConnectorSetting>(value);

				created = dbContext.OpenIdUserConnectorSettings.Add(model).Entity;
				await dbContext.SaveChangesAsync(cToken);
			}
			catch (Exception ex)
			{
				return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
			}

			return OperationResult.Success(mapper.Map<OpenIdUserConnectorDTO>(created));
		}

		public async Task<IOperationResult<OpenIdUserConnectorDTO>> UpdateConnectorAsync(int id, OpenIdUserConnectorDTO value, CancellationToken cToken = default)
		{
			// The existence check comes first, so a missing id is NotFound and never reported as a
			// type error.
			if (!await dbContext.UserConnectors.AnyAsync(x => x.Id == id, cToken))
			{
				return OperationResult.NotFound<OpenIdUserConnectorDTO>();
			}

			if (await dbContext.UserConnectors.AnyAsync(x => x.Id == id && x.Type != UserConnectorType.OpenId, cToken))
			{
				return OperationResult.Error<OpenIdUserConnectorDTO>(new Exception(localizer["TypeImmutable"].ToString()));
			}

			OpenIdUserConnectorSetting updated;

			try
			{
				// The connector being updated is excluded, so saving it again with its own forced
				// redirect still passes.
				if (value.UseForceRedirect &&
					await dbContext.OpenIdUserConnectorSettings.AnyAsync(a => a.UseForceRedirect && a.Connector.Id != id, cToken))
				{
					return OperationResult.Error<OpenIdUserConnectorDTO>(new Exception("Other Open ID connector uses forced redirect"));
				}

				await ValidateClaimsMappingAsync(value, cToken);

				// AsNoTracking keeps this fetched entity out of the change tracker, so Update
				// below can attach a new instance with the same key without a conflict. FirstAsync
				// throws if the connector has no settings row, and that is returned as an error.
				var findId = await dbContext.OpenIdUserConnectorSettings.AsNoTracking().FirstAsync(f => f.Connector.Id == id, cToken);

				var model = mapper.Map<OpenIdUserConnectorSetting>(value);
				// Copying the existing key makes Update overwrite the stored row instead of
				// inserting one.
				model.Id = findId.Id;

				updated = dbContext.OpenIdUserConnectorSettings.Update(model).Entity;
				await dbContext.SaveChangesAsync(cToken);
			}
			catch (Exception ex)
			{
				return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
			}

			return OperationResult.Success(mapper.Map<OpenIdUserConnectorDTO>(updated));
		}

		public async Task<IOperationResult<OpenIdUserConnectorDTO>> DeleteConnectorAsync(int id, CancellationToken cToken = default)
		{
			var find = await dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector).Where(x => x.Connector.Id == id).FirstOrDefaultAsync(cToken);

			if (find == null)
			{
				return OperationResult.NotFound<OpenIdUserConnectorDTO>();
			}

			OpenIdUserConnectorSetting result;

			try
			{
				// Users are deleted before the connector. A user already gone is ignored, but any
				// other failure aborts the connector removal while earlier user deletions stay
				// done.
				var usersIdForDeleting = await GetNotDuplicatedUserIdsInConnectorAsync(id, cToken);

				foreach (var item in usersIdForDeleting)
				{
					try
					{
						await userCrudService.Delete(item, accessPolicyService, cToken);
					}
					catch (NotFoundException) { } // Игнорируем при удалении
				}

				result = dbContext.OpenIdUserConnectorSettings.Remove(find).Entity;
				// ExecuteDeleteAsync runs against the database at once, outside SaveChanges, so
				// references stay deleted even if the save below fails.
				await dbContext.UserConnectorReferences.Where(x => x.Connector.Id == result.Connector.Id).ExecuteDeleteAsync(cToken);
				// The settings row and its connector row are removed in the same SaveChanges.
				dbContext.UserConnectors.Remove(result.Connector);
				await dbContext.SaveChangesAsync(cToken);
			}
			catch (Exception ex)
			{
				return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
			}

			return OperationResult.Success(mapper.Map<OpenIdUserConnectorDTO>(result));
		}

		public async Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, CancellationToken cToken = default)
		{
			// User ids are compared case-insensitively here, while
			// DeleteUserConnectorReferenceByUserIdAsync matches them exactly.
			return await dbContext.UserConnectorReferences.AnyAsync(x => x.UserId.ToLower() == userId.ToLower() && x.Connector.Id == connectorId, cToken);
		}

		public async Task<IOperationResult<bool>> AddUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges = true, CancellationToken cToken = default)
		{
			if (await IsUserConnectorReferencesExistsAsync(userId, connectorId, cToken))
			{
				return OperationResult.Error<bool>(new UserConnectorReferenceExistsException());
			}

			var find = await dbContext.UserConnectors.FirstOrDefaultAsync(x => x.Id == connectorId, cToken);

			if (find == null)
			{
				return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException());
			}

			// Id 0 leaves the key to the database. With afterSaveChanges false, the caller must
			// call SaveChanges to persist the reference, which lets it be saved together with
			// other changes.
			_ = await dbContext.UserConnectorReferences.AddAsync(new UserConnectorReference { Id = 0, UserId = userId, Connector = find }, cToken);

			if (afterSaveChanges)
			{
				await dbContext.SaveChangesAsync(cToken);
			}

			return OperationResult.Success(true);
		}

		public async Task<IOperationResult<bool>> DeleteUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges = true, CancellationToken cToken = default)
		{
			// A reference that is missing is reported with the same exception type as a missing
			// connector.
			var find = await dbContext.UserConnectorReferences.FirstOrDefaultAsync(x => x.UserId == userId && x.Connector.Id == connectorId, cToken);

			if (find == null)
			{
				return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException());
			}

			dbContext.UserConnectorReferences.Remove(find);

			if (afterSaveChanges)
			{
				await dbContext.SaveChangesAsync(cToken);
			}

			return OperationResult.Success(true);
		}

		public async Task<IOperationResult> CheckConnectionAsync(OpenIdUserConnectorDTO settings, CancellationToken cToken = default)
		{
			// Only the Url from the supplied settings is used, so an unsaved connector can be
			// tested.
			var openIdClient = httpClientFactory.CreateOpenIdClient(settings.Url);
			var check = await openIdClient.CheckConnectionAsync(cToken);

			return check.IsSuccess
				? OperationResult.Success()
				: OperationResult.Error(new UserConnectorConnectionFailedException(check.Message));
		}

		async Task ValidateClaimsMappingAsync(OpenIdUserConnectorDTO connector, CancellationToken cancellationToken)
		{
			var openIdClient = httpClientFactory.CreateOpenIdClient(connector.Url);
			var configuration = await openIdClient.ConfigurationManager.GetConfigurationAsync(cancellationToken);

			// Mapping values are the provider's claim names. Each must appear in claims_supported,
			// matched exactly, when the metadata lists claims (the list is optional).
			var unsupportedClaims = connector.ClaimsMapping.Values.Where(claim => configuration.ClaimsSupported.Count > 0 && !configuration.ClaimsSupported.Contains(claim)).ToArray();

			if (unsupportedClaims.Length > 0)
			{
				// The exception is thrown to the caller. Create and update catch it and return it
				// as an error result.
				throw new UserConnectorClaimsNotSupportedException(string.Join(", ", unsupportedClaims));
			}
		}
	}
}
