/*
 * Serves an authenticated API for managing external links to process maps, and returns the map
 * behind a link to anyone allowed to open it. GetExternalLinkData loads a link and reports
 * disabled or expired links as not found. When the link requires authentication, it also demands
 * reader access to the linked map. It then builds the map payload through LoadMapCanvasAsync,
 * which resolves a branch, reads its projection or replays the aggregate, and adds permission,
 * approval and notation data. The create, toggle, update and delete actions pass straight to the
 * external links service. The list action maps one page of links and fills in names through
 * GetRelatedData.
 */
using MapsterMapper;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Notation;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Helpers;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.Core.ExternalLinks;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.ExternalLinks;
using WelveLia.Projections.Models;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels.ExternalLinks;
using WelveLia.ViewModels.Map;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers;

/// <summary>
/// <para>Контроллер для внешних ссылок</para>
/// </summary>
[ApiController]
[Tags("External Links API")]
[Route("api/v0/external-links/[action]")]
[Authorize]
public class ExternalLinksApiController : ControllerBase
{
	/// <summary>
	/// Injected dependencies are kept for the controller's lifetime and never reassigned. Every
	/// database query in the private helpers uses AsNoTracking, so nothing read through the context
	/// is written back.
	/// </summary>
	private readonly IExternalLinksService _externalLinksService;
	private readonly IStringLocalizer<SharedResource> _localizer;
	private readonly IUsersService _usersService;
	private readonly IMapper _mapper;
	private readonly PSDatabaseContext _dbContext;
	private readonly IAggregateRepository<MapAggregate> _aggregateRepository;
	private readonly IMapPermissionsService _mapPermissionsService;
	private readonly IUserQueryService _userQueryService;
	private readonly IApprovalProcessQueryFacade _approvalProcessQueryFacade;
	private readonly ICalloutPropertyService _calloutPropertyService;

	/// <summary>
	/// External Links API controller constructor
	/// </summary>
	public ExternalLinksApiController(
		IExternalLinksService externalLinksService,
		IStringLocalizer<SharedResource> localizer,
		IUsersService usersService,
		IMapper mapper,
		PSDatabaseContext dbContext,
		IAggregateRepository<MapAggregate> aggregateRepository,
		IMapPermissionsService mapPermissionsService,
		IUserQueryService userQueryService,
		IApprovalProcessQueryFacade approvalProcessQueryFacade,
		ICalloutPropertyService calloutPropertyService)
	{
		_externalLinksService = externalLinksService;
		_localizer = localizer;
		_usersService = usersService;
		_mapper = mapper;
		_dbContext = dbContext;
		_aggregateRepository = aggregateRepository;
		_mapPermissionsService = mapPermissionsService;
		_userQueryService = userQueryService;
		_approvalProcessQueryFacade = approvalProcessQueryFacade;
		_calloutPropertyService = calloutPropertyService;
	}

	/// <summary>
	/// <para>Получить данные из внешней ссылки (DTO)</para>
	/// </summary>
	/// <response code="200">Даннные получены</response>
	/// <response code="403">Доступ запрещен</response>
	/// <response code="404">Данные не найдены</response>
	[HttpGet]
	[ActionName("link-data/{id}")]
	[TicketUser]
	[ProducesResponseType(typeof(ExternalLinkDataViewModel), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	public async Task<IActionResult> GetExternalLinkData(
		[FromRoute] Guid id,
		[FromServices] IDisplaySettingsService displaySettingsService,
		[FromServices] IAccessEvaluationService accessEvaluationService,
		CancellationToken cancellationToken
		)
	{
		// Загрузка внешней ссылки
		var externalLink = await _externalLinksService.GetById(id)
			?? throw new NotFoundException(_localizer["NotFound"]);

		// Проверка ссылки
		var isDateLimitedAndUnexpired = externalLink.IsDateLimited
			&& externalLink.DateLimit is not null
			&& externalLink.DateLimit > DateTime.UtcNow;

		// A link counts as unlimited when it is not date-limited, or when it is flagged as limited
		// but has no date. For example, IsDateLimited true with DateLimit null passes, while a
		// DateLimit at or before the current UTC time fails.
		var isNotDateLimited = !externalLink.IsDateLimited || externalLink.DateLimit is null;
		var hasAccessDateLimited = isNotDateLimited || isDateLimitedAndUnexpired;
		var isEnabled = externalLink.IsEnabled;
		// Both conditions must hold, so a disabled link is refused even if it has not expired.
		var isAccessibleLink = isEnabled && hasAccessDateLimited;

		// A disabled or expired link raises the same not-found error as a missing id, so the
		// response never shows which case occurred.
		if (!isAccessibleLink)
		{
			throw new NotFoundException(_localizer["NotFound"]);
		}

		// Проверка необходимости авторизации
		if (externalLink.IsAuthNeeded)
		{
			// Загрузка пользователя
			var user = new UserDto(User);

			// For links that require authentication, ticket-based identities are refused before
			// any role is evaluated.
			if (user.IsTicket)
			{
				throw new AccessValidationException();
			}

			// Проверка разрешения пользователя
			var hasAccess = await accessEvaluationService.CanHaveAccessAsync<Guid>(
				user,
				AccessRuleResourceType.Map,
				AccessRole.Reader,
				new List<Guid> { externalLink.ProcessId },
				cancellationToken
			);

			// Access is checked only for the Reader role on the single map the link points to.
			if (!hasAccess)
			{
				throw new AccessValidationException();
			}
		}
		// Links without authentication skip both checks, but the current principal is still used
		// inside LoadMapCanvasAsync to compute the edit and approve flags.
		var mapDto = await LoadMapCanvasAsync(externalLink.ProcessId, cancellationToken);

		// A null map covers several cases: a missing or deleted map, no resolvable branch, or an
		// aggregate that failed to load. Unlike the earlier checks, this case returns 404 directly
		// instead of throwing.
		if (mapDto is null)
		{
			return NotFound(new ErrorResponse(_localizer["NotFound", externalLink.ProcessId]));
		}

		// Display settings are read for the current principal, not for the link's owner.
		var viewModel = new ExternalLinkDataViewModel
		{
			DisplaySettings = await displaySettingsService.GetAllEntities(new UserDto(User), cancellationToken),
			IsEnabled = externalLink.IsEnabled,
			ParentMapId = externalLink.ProcessId,
			MapModel = mapDto
		};

		return Ok(viewModel);
	}

	/// <summary>
	/// <para>Создать внешнюю ссылку</para>
	/// </summary>
	/// <response code="200">ИД созданной ссылки</response>
	/// <response code="400">Данные не валидны</response>
	/// <response code="403">Доступ запрещен</response>
	[HttpPost]
	[ActionName("create")]
	[ProLicensedResource]
	[ProducesResponseType(typeof(Guid), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	public async Task<Guid> CreateExternalLink([FromBody] CreateExternalLinkRequest request) => await _externalLinksService.Create(request);

	/// <summary>
	/// <para>Включить/выключить внешнюю ссылку</para>
	/// </summary>
	/// <response code="200">Операция выполнена</response>
	/// <response code="403">Доступ запрещен</response>
	/// <response code="404">Данные не найдены</response>
	[HttpPost]
	[ActionName("change-enabled")]
	[ProLicensedResource]
	[ProducesResponseType((int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	public async Task<ActionResult> ChangeIsEnabledLink([FromBody] ExternalLinkEnabledChangeRequest request)
	{
		// The service gets only the link id, so the client sends no target state, and success
		// returns an empty 204.
		await _externalLinksService.ChangeIsEnabledLink(request.LinkId);
		return NoContent();
	}

	/// <summary>
	/// <para>Получить постраничную коллекцию внешних ссылок</para>
	/// </summary>
	/// <response code="200">Коллекция получена</response>
	/// <response code="403">Доступ запрещен</response>
	[HttpPost]
	[ActionName("list")]
	[BaseLicensedResource]
	[ProducesResponseType((int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	public async Task<ActionResult<ExternalLinksPaginator>> GetPagedCollection([FromBody] ExternalLinksPaginator paginator)
	{
		// GetAll returns a pair: Item1 is the current page of links and Item2 is the total count
		// across all pages.
		var externalLinksQue = await _externalLinksService.GetAll(paginator);
		var externalLinks = _mapper.Map<ExternalLinkViewModel[]>(externalLinksQue.Item1);
		// Fills ProcessName and OwnerName in place on the mapped view models before they are
		// attached to the response.
		await GetRelatedData(externalLinks);
		// The request's paginator object is reused as the response, so its input fields are echoed
		// back along with the total and the page.
		paginator.TotalCount = externalLinksQue.Item2;
		paginator.ExternalLinks = externalLinks;

		return Ok(paginator);
	}

	/// <summary>
	/// <para>Обновить данные внешней ссылки</para>
	/// </summary>
	/// <response code="200">Даннные обновлены</response>
	/// <response code="403">Доступ запрещен</response>
	/// <response code="404">Данные не найдены</response>
	[HttpPut]
	[ActionName("update")]
	[ProLicensedResource]
	[ProducesResponseType((int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	public async Task<ActionResult> UpdateExternalLink([FromBody] UpdateExternalLinkRequest request)
	{
		// All validation and lookup of the link is left to the service; success returns an empty
		// 204.
		await _externalLinksService.Update(request);
		return NoContent();
	}

	/// <summary>
	/// <para>Удалить внешнюю ссылку</para>
	/// </summary>
	/// <response code="200">Данные удалены</response>
	/// <response code="403">Доступ запрещен</response>
	/// <response code="404">Данные не найдены</response>
	[HttpDelete]
	[ProLicensedResource]
	[ActionName("delete/{id}")]
	[ProducesResponseType((int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	public async Task<ActionResult> DeleteExternalLink([FromRoute] Guid id)
	{
		// The id comes from the route; success returns an empty 204.
		await _externalLinksService.Delete(id);
		return NoContent();
	}

	/// <summary>
	/// Загружает данные карты процесса (узлы, связи, выноски) для внешней ссылки
	/// </summary>
	private async Task<MapDto?> LoadMapCanvasAsync(Guid mapId, CancellationToken ct)
	{
		// A map that has a DeletedOn value is treated the same as a missing one.
		var map = await _dbContext.Maps.AsNoTracking()
			.FirstOrDefaultAsync(m => m.Id == mapId && m.DeletedOn == null, ct);
		if (map is null) return null;

		// The branch is resolved from up to three sources, in order: first the newest live branch
		// with no published version. FirstOrDefaultAsync on a Guid returns Guid.Empty when no row
		// matches, which marks that step as not found.
		var branchId = await _dbContext.Branches.AsNoTracking()
			.Where(b => b.MapId == mapId && b.DeletedOn == null && b.PublishedVersion == null)
			.OrderByDescending(b => b.CreatedAt)
			.Select(b => b.Id)
			.FirstOrDefaultAsync(ct);

		if (branchId == Guid.Empty)
		{
			var pointer = await _dbContext.ActivePointers.AsNoTracking()
				.FirstOrDefaultAsync(p => p.MapId == mapId, ct);
			// Second source: the map's active pointer, used only when no unpublished branch
			// exists. A missing pointer leaves Guid.Empty.
			branchId = pointer?.BranchId ?? Guid.Empty;
		}

		// Third source: the branch of the map's most recently updated projection.
		if (branchId == Guid.Empty)
			branchId = await _dbContext.MapProjections.AsNoTracking()
				.Where(p => p.MapId == mapId)
				.OrderByDescending(p => p.LastUpdatedAt)
				.Select(p => p.BranchId)
				.FirstOrDefaultAsync(ct);

		// If none of the three sources gives a branch, there is nothing to render.
		if (branchId == Guid.Empty) return null;

		// A projection for this exact map and branch is preferred because it avoids replaying
		// events.
		var proj = await _dbContext.MapProjections.AsNoTracking()
			.FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);

		List<MapNodeDto> nodes;
		List<MapConnectorDto> connectors;
		List<MapCalloutDto> callouts;
		long version;

		if (proj is not null)
		{
			nodes = proj.Nodes;
			connectors = proj.Connectors;
			callouts = proj.Callouts;
			version = proj.Version;
			// Callout connectors are not stored in the projection, so they are built from the
			// callout and node DTOs and appended to the connector list taken from the projection.
			connectors.AddRange(WelveLia.Application.Helpers.CalloutConnectorBuilder.BuildCalloutConnectorsFromDto(callouts, nodes));
		}
		else
		{
			// Fallback: load Aggregate from events
			var aggregate = await _aggregateRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);
			// Passing long.MaxValue as the version asks for every event up to the latest. A null
			// aggregate makes the whole load return null.
			if (aggregate is null) return null;
			nodes = aggregate.Nodes.Select(MapNodeDto.FromDomain).ToList();
			connectors = aggregate.Connectors.Select(MapConnectorDto.FromDomain).ToList();
			callouts = aggregate.Callouts.Select(MapCalloutDto.FromDomain).ToList();
			// On this path the callout connectors are built from the domain callouts and nodes,
			// not from the DTOs converted just above.
			connectors.AddRange(WelveLia.Application.Helpers.CalloutConnectorBuilder.BuildCalloutConnectors(aggregate.Callouts, aggregate.Nodes));
			version = aggregate.Version;
		}

		// Fill callout properties
		callouts = await _calloutPropertyService.FillCalloutsWithPropertiesAsync(callouts, nodes, mapId, branchId, ct);

		// Permissions, the approval record and the creator are all resolved for the current
		// principal, which may be anonymous when the link needs no authentication.
		var userDto = new UserDto(User);
		var permissions = await _mapPermissionsService.ComputePermissionsAsync(mapId, branchId, userDto, ct);
		var usersDictionary = await _userQueryService.GetUsersDictionaryAsync(ct);
		// The users dictionary is keyed by the string form of the creator id. An unknown creator
		// gives the dictionary's default value instead of throwing.
		var creator = usersDictionary.GetValueOrDefault(map.CreatedBy.ToString());

		// The same users dictionary is passed in so the approval lookup can resolve user names
		// without another query.
		var approvalRecord = await _approvalProcessQueryFacade.GetApprovalProcessWithAccessAsync(
			map.Id, userDto.Id, usersDictionary, ct);

		// The notation is matched case-insensitively by lowering both sides. The name placed in
		// the lite DTO is lowered too, to match the Notation string below.
		var notation = await _dbContext.Notations.AsNoTracking()
			.FirstOrDefaultAsync(n => n.Name.ToLower() == (map.Notation.ToLower()), ct);
		var notationLite = notation is null ? null : new NotationLiteDto { Id = notation.Id, Name = notation.Name.ToLower() };

		// A null user role counts as having neither full nor editor access.
		var hasFullEditAccess = permissions.UserRole?.HasFlag(AccessRole.FullAccess) ?? false;
		var hasEditAccess = permissions.UserRole?.HasFlag(AccessRole.Editor) ?? false;

		// Several fields are fixed for this view and do not depend on the map: no pending
		// hot-layer events, no adding reference processes, paper disabled and constant layout
		// settings. Approval editing needs the Editor flag, plus either no approval record or a
		// state other than Approved. For example, an editor on an approved map gets false.
		return new MapDto
		{
			CreatedBy = creator, CreatedAt = map.CreatedOn,
			MapId = mapId, BranchId = branchId,
			Title = map.Title, Notation = map.Notation.ToLower(), NotationDto = notationLite,
			Level = map.Level, NotationVariant = map.NotationVariant,
			Nodes = nodes, Connectors = connectors, Callouts = callouts,
			ProjectionVersion = version,
			HasPendingHotLayerEvents = false,
			IsAllowToEdit = permissions.CanEditCanvas,
			HasFullEditAccess = hasFullEditAccess,
			IsAllowToEditApproval = (approvalRecord is null || approvalRecord.ApprovalProcess?.CurrentState != WelveLia.Shared.Enums.ApprovalState.Approved) && hasEditAccess,
			IsAllowToApprove = permissions.CanApprove,
			IsAllowToAddReferenceProcesses = false,
			ApprovalProcess = approvalRecord?.ApprovalProcess,
			Settings = new ViewModels.Map.FlowMapSettingsViewModel
			{
				PaperEnabled = false,
				CurrentNotationId = 1,
				PaperType = 0,
				LayoutType = 0
			}
		};
	}

	/// <summary>
	/// Подготавливает данные для отображения в таблице внешних ссылок
	/// </summary>
	private async Task GetRelatedData(IEnumerable<ExternalLinkViewModel> collection)
	{
		// Загрузка необходимых данных
		var users = await _usersService.GetUserNamesByIdsDictionary();
		// Загрузка названий процессов
		var processIds = collection.Select(c => c.ProcessId).Distinct().ToList();
		// Only hierarchy rows whose MapId belongs to the current page are read, and only their id
		// and title.
		var processNames = await _dbContext.AnalyticHierarchies.AsNoTracking()
			.Where(h => processIds.Contains(h.MapId))
			.Select(h => new { h.MapId, h.Title })
			.ToListAsync();
		// ToDictionary throws if two hierarchy rows share a MapId.
		var processNameDict = processNames.ToDictionary(h => h.MapId, h => h.Title);

		// Заполнение ссылок
		foreach (var externalLink in collection)
		{
			// A process with no hierarchy row gets a null name, because TryGetValue leaves the out
			// value at its default.
			processNameDict.TryGetValue(externalLink.ProcessId, out var assistantProcessName);
			externalLink.ProcessName = assistantProcessName;
			// The owner name is set only when the owner id is non-empty and found among the users.
			// Otherwise it keeps the value the mapper produced.
			if (!string.IsNullOrEmpty(externalLink.OwnerId) && users.TryGetValue(externalLink.OwnerId, out var userName))
			{
				externalLink.OwnerName = userName;
			}
		}
	}
}
