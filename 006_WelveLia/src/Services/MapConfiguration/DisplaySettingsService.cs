using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Map;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.MapConfiguration
{
	public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
	{
		/// <summary>
		/// Node templates are paired with the property templates that refer to them. Only property
		/// templates the user has some operation on are considered.
		/// </summary>
		public async Task<Dictionary<int, NodeTemplateDTO>> GetAvailableNodeTemplates(UserDto user, CancellationToken cancellationToken = default)
		{
			var nodeTemplates = await GetNodeTemplates(cancellationToken);
			var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);
			// The access service keys resources by string id, so the integer keys are converted
			// here and compared as strings later.
			var templateIds = propertyTemplateNodeTemplateIds.Select(p => p.Key.ToString()).ToArray();
			// The access service is only called when there is at least one id. An empty dictionary
			// means no template grants any operation.
			var propertyTemplateModifiers = templateIds.NotEmpty()
				? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, templateIds,
					cancellationToken: cancellationToken)
				: [];
			return GetNodeTemplateDtos(nodeTemplates, propertyTemplateNodeTemplateIds, propertyTemplateModifiers);
		}
		private readonly PSDatabaseContext _dbContext;
		private readonly IAccessEvaluationService _accessEvaluationService;
		private readonly ISystemStaticRulesService _staticRulesService;
		private readonly IStringLocalizer<SharedResource> _localizer;

		public DisplaySettingsService(PSDatabaseContext dbContext, IStringLocalizer<SharedResource> localizer,
			IAccessEvaluationService accessEvaluationService, ISystemStaticRulesService staticRulesService)
		{
			_dbContext = dbContext;
			_accessEvaluationService = accessEvaluationService;
			_staticRulesService = staticRulesService;
			_localizer = localizer;
		}
		/// <summary>
		/// Levels are returned without any per-user filtering.
		/// </summary>
		public async Task<Dictionary<int, LevelDTO>> GetAllLevels(CancellationToken cancellationToken = default)
		{
			var levelSettings = await GetLevelSettings(cancellationToken);
			var levelSettingNotationIds = await GetLevelSettingsNotationIds(cancellationToken);
			var levelSettingNotationElementIds = await GetLevelSettingsNotationElementIds(cancellationToken);
			var levelSettingNodeTemplateIds = await GetLevelSettingsNodeTemplateIds(cancellationToken);
			return GetLevelSettingDtos(levelSettings, levelSettingNotationIds, levelSettingNotationElementIds, levelSettingNodeTemplateIds);
		}
		public async Task<IReadOnlyCollection<LevelItemDto>> GetAllLevelItems(CancellationToken cancellationToken = default)
		{
			var levelSettings = await GetLevelSettings(cancellationToken);
			// Level 0 is not stored with the other levels. It is always put first with the
			// localized "CommonTitle" text, ahead of the stored levels.
			return [
				new LevelItemDto(0, _localizer["CommonTitle"]),
					..levelSettings.Select(p => new LevelItemDto(p.Key, p.Value.Title))];
		}
		public async Task<Dictionary<int, NotationElementDTO>> GetAllNotationElements(CancellationToken cancellationToken = default)
		{
			var data = await GetNotationElements(cancellationToken);
			return data;
		}
		/// <summary>
		/// The filter applies only to the notation elements. Node template, level and property
		/// template links and all notations are loaded in full.
		/// </summary>
		public async Task<Dictionary<int, NotationElementDTO>> GetNotationElements(CancellationToken cancellationToken, System.Linq.Expressions.Expression<Func<Domain.ProcessModeling.Entities.Configuration.NotationElement, bool>>? filter = null)
		{
			var notationElementNodeTemplateIds = await GetNotationElementNodeTemplateIds(cancellationToken);
			var levelSettingNotationElementIds = await GetLevelSettingsNotationElementIds(cancellationToken);
			var notationElements = await GetNotationElementsInternal(cancellationToken, filter);
			var notationElementPropertyTemplateIds = await GetNotationElementPropertyTemplateIds(cancellationToken);
			var notations = await GetAllNotations(cancellationToken);
			return GetNotationElementDtos(notationElements, notations, notationElementNodeTemplateIds, levelSettingNotationElementIds, notationElementPropertyTemplateIds);
		}

		public async Task<NotationWithElementsDto> GetNotationWithElements(int notationId, UserDto user, CancellationToken cancellationToken = default)
		{
			var notation = await GetNotation(notationId, cancellationToken);
			// A missing notation is reported by throwing, not by returning null.
			if (notation == null)
				throw new InvalidOperationException($"Notation with ID {notationId} not found");

			var notationElements = await GetNotationElementsInternal(cancellationToken, ne => ne.NotationId == notationId);
			var notationElementNodeTemplateIds = await GetNotationElementNodeTemplateIds(cancellationToken);
			var levelSettingNotationElementIds = await GetLevelSettingsNotationElementIds(cancellationToken);
			var notationElementPropertyTemplateIds = await GetNotationElementPropertyTemplateIds(cancellationToken);
			// This task is started here and awaited further down, so the notation lookup for the
			// single resource id "*" overlaps with the property template lookup below.
			var availableNotationModifier = _accessEvaluationService.GetOperationOnResources(user, AccessRuleResourceType.Notation, ["*"]);

			// notationElementPropertyTemplateIds was loaded for every notation element, not only
			// those of notationId, so this list spans all notations. An id shared by several
			// elements appears more than once.
			var propertyTemplateProjection = new List<int>();
			foreach (var propertyTemplateId in notationElementPropertyTemplateIds)
				propertyTemplateProjection.AddRange(propertyTemplateId.Value);
			var propertyTemplateModifiers = await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate,
				propertyTemplateProjection.Select(p => p.ToString()), cancellationToken: cancellationToken);
			// Keeps only the template ids whose string form is a key in propertyTemplateModifiers.
			// An element whose templates are all dropped keeps an empty array rather than being
			// removed.
			var notationElementPropertyTemplateIdsWithResolvedAccess = new Dictionary<int, int[]>();
			foreach (var item in notationElementPropertyTemplateIds)
				notationElementPropertyTemplateIdsWithResolvedAccess.Add(item.Key, item.Value.Where(p => propertyTemplateModifiers.ContainsKey(p.ToString())).ToArray());

			var notationElementNodeTemplateIdsWithResolvedAccess = new Dictionary<int, int[]>();
			foreach (var item in notationElementNodeTemplateIds)
				notationElementNodeTemplateIdsWithResolvedAccess.Add(item.Key, item.Value.Where(p => propertyTemplateModifiers.ContainsKey(p.ToString())).ToArray());

			var resolvedModifier = await availableNotationModifier;
			// When no element of this notation has a title, a missing result and AdminOrOwner both
			// become None. Otherwise the resolved role is used as it stands. A notation with no
			// elements takes the first branch.
			var notationModifiers = !notationElements.Any(p => p.Title.HasValue())
				? (resolvedModifier == null
					? AccessRole.None
					: resolvedModifier.Value == AccessRole.AdminOrOwner
						? AccessRole.None
						: resolvedModifier.Value)
				: resolvedModifier.Value;
			return new NotationWithElementsDto
			{
				Notation = ConvertNotationToDto(notation, Array.Empty<int>(), notationModifiers),
				NotationElements = GetNotationElementDtos(notationElements, [notation], notationElementNodeTemplateIdsWithResolvedAccess, 
					levelSettingNotationElementIds, notationElementPropertyTemplateIdsWithResolvedAccess)
			};
		}
		/// <summary>
		/// The notation names from the static rules service are combined with all stored notations,
		/// their elements and their level links.
		/// </summary>
		public async Task<Dictionary<int, NotationDTO>> GetAvailableNotations(CancellationToken cancellationToken = default)
		{
			var availableNotationNames = _staticRulesService.GetNotations();
			var allNotations = await GetAllNotations(cancellationToken);
			var allNotationElements = await GetNotationElementsInternal(cancellationToken);
			var levelSettingNotationIds = await GetLevelSettingsNotationIds(cancellationToken);
			return GetNotationDtos(availableNotationNames, allNotations, allNotationElements, levelSettingNotationIds);
		}

		public async Task<IReadOnlyCollection<NotationItemDto>> GetAvailableNotationItems(CancellationToken cancellationToken = default)
		{
			var notationIds = await _dbContext.Notations.Select(p => p.Id).ToArrayAsync(cancellationToken);
			var notationNames = await _dbContext.Notations.Select(p => p.Name).ToArrayAsync(cancellationToken);
			return Enumerable.Range(0, notationIds.Length)
				.Select(p => new NotationItemDto(notationIds[p], notationNames[p]))
				.ToArray();
		}
		/// <summary>
		/// Each property template comes with the user's operations on it, its catalog access and
		/// whether org structure data may be shown. Catalog extras are loaded only when needed.
		/// </summary>
		public async Task<Dictionary<int, PropertyTemplateFullDto>> GetAvailableProperties(UserDto user,
			CancellationToken cancellationToken)
		{
			var allPropertyTemplates = await GetAllPropertyTemplates(cancellationToken);
			var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);
			var templateIds = allPropertyTemplates.Select(p => p.Id.ToString()).ToArray();
			var propertyTemplateModifiers = templateIds.NotEmpty()
				? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, templateIds,
					cancellationToken: cancellationToken)
				: [];
			var catalogModifiers = await GetCatalogModifiersByPropertyTemplates(user, allPropertyTemplates, propertyTemplateModifiers, cancellationToken);
			// Base types and data-set fields are only needed for catalog-backed templates. When no
			// catalog modifier came back, both stay empty and no query is made.
			var baseTypes = catalogModifiers.NotEmpty()
				? await _dbContext.BaseTypes.AsNoTracking().ToArrayAsync(cancellationToken)
				: [];
			var dataSetPrimaryAndMainFields = catalogModifiers.NotEmpty()
				? await GetDataSetPrimaryAndMainFields(cancellationToken)
				: [];
			var hasOrgStructureAccess = await _accessEvaluationService.CanViewOrgStructureAsync(user, cancellationToken);
			return GetAvailablePropertyTemplateFullDtos(propertyTemplateModifiers, allPropertyTemplates, propertyTemplateNodeTemplateIds,
				catalogModifiers, dataSetPrimaryAndMainFields, baseTypes, hasOrgStructureAccess);
		}
		/// <summary>
		/// This builds the whole editor configuration in one pass. Property templates, node
		/// templates and group contents depend on the user's property template access. Levels,
		/// notations, notation elements and connectors are returned in full for everyone.
		/// </summary>
		public async Task<DisplaySettingsViewModel> GetAllEntities(UserDto user, CancellationToken cancellationToken)
		{
			var allPropertyTemplates = await GetAllPropertyTemplates(cancellationToken);
			var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);
			var templateIds = allPropertyTemplates.Select(p => p.Id.ToString()).ToArray();
			var propertyTemplateModifiers = templateIds.NotEmpty()
				? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, templateIds,
					cancellationToken: cancellationToken)
				: [];
			var catalogModifiers = await GetCatalogModifiersByPropertyTemplates(user, allPropertyTemplates, propertyTemplateModifiers, cancellationToken);
			var baseTypes = catalogModifiers.NotEmpty()
				? await _dbContext.BaseTypes.AsNoTracking().ToArrayAsync(cancellationToken)
				: [];
			var dataSetPrimaryAndMainFields = catalogModifiers.NotEmpty()
				? await GetDataSetPrimaryAndMainFields(cancellationToken)
				: [];
			var hasOrgStructureAccess = await _accessEvaluationService.CanViewOrgStructureAsync(user, cancellationToken);
			var propertyTemplateDtos = GetAvailablePropertyTemplateFullDtos(propertyTemplateModifiers, allPropertyTemplates, propertyTemplateNodeTemplateIds,
				catalogModifiers, dataSetPrimaryAndMainFields, baseTypes, hasOrgStructureAccess);

			var levelSettings = await GetLevelSettings(cancellationToken);
			var levelSettingNotationIds = await GetLevelSettingsNotationIds(cancellationToken);
			var levelSettingNotationElementIds = await GetLevelSettingsNotationElementIds(cancellationToken);
			var levelSettingNodeTemplateIds = await GetLevelSettingsNodeTemplateIds(cancellationToken);
			var levelSettingDtos = GetLevelSettingDtos(levelSettings, levelSettingNotationIds, levelSettingNotationElementIds, levelSettingNodeTemplateIds);

			var allNotations = await GetAllNotations(cancellationToken);
			var allNotationElements = await GetNotationElementsInternal(cancellationToken);
			var availableNotationNames = _staticRulesService.GetNotations();
			var notationDtos = GetNotationDtos(availableNotationNames, allNotations, allNotationElements, levelSettingNotationIds);

			var notationElementNodeTemplateIds = await GetNotationElementNodeTemplateIds(cancellationToken);
			var notationElementPropertyTemplateIds = await GetNotationElementPropertyTemplateIds(cancellationToken);
			var notationElementDtos = GetNotationElementDtos(allNotationElements, allNotations, notationElementNodeTemplateIds,
				levelSettingNotationElementIds, notationElementPropertyTemplateIds);

			var nodeTemplates = await GetNodeTemplates(cancellationToken);
			var nodeTemplateDtos = GetNodeTemplateDtos(nodeTemplates, propertyTemplateNodeTemplateIds, propertyTemplateModifiers);
			var markerDtos = GetMarkersDtos();

			// Passing false includes groups that are not visible, unlike
			// GetAvailablePropertyTemplateGroups. Each group's template ids are then cut down to
			// those with an entry in propertyTemplateModifiers.
			var groups = await GetAllPropertyTemplateGroups(false, cancellationToken);
			var groupWithAvailablePropertyTemplates = groups
				.Select(p => p with { PropertyTemplateIds = p.PropertyTemplateIds.Where(x => propertyTemplateModifiers.ContainsKey(x.ToString())).ToArray() })
				.ToArray();
			var notationConnectors = await GetNotationConnectors(cancellationToken);

			return new DisplaySettingsViewModel
			{
				Entities = new EntitiesViewModel
				{
					Properties = propertyTemplateDtos,
					Levels = levelSettingDtos,
					Notations = notationDtos,
					NotationElements = notationElementDtos,
					NodeTemplates = nodeTemplateDtos,
					Markers = markerDtos,
					PropertyTemplateGroups = groupWithAvailablePropertyTemplates,
					NotationConnectors = notationConnectors
				}
			};
		}
		static readonly string[] MANAGED_NOTATION_NAMES;
		static readonly HashSet<string> RESET_NODE_TEXTS;

		public async Task<IReadOnlyCollection<PropertyTemplateGroupGetDto>> GetAvailablePropertyTemplateGroups(UserDto user, CancellationToken cancellationToken = default)
		{
			var groups = await GetAllPropertyTemplateGroups(true, cancellationToken);
			var templateIds = groups.SelectMany(p => p.PropertyTemplateIds).Select(p => p.ToString()).ToArray();
			// Readability is decided per template id. A group whose templates are all unreadable
			// stays in the result with an empty id array.
			var availableTemplateIds = templateIds.NotEmpty()
				? await _accessEvaluationService.FilterReadableResources<int>(user, AccessRuleResourceType.PropertyTemplate, templateIds, cancellationToken: cancellationToken)
				: [];
			List<PropertyTemplateGroupGetDto> dtos = new();
			dtos.AddRange(groups.Select(p => p with { PropertyTemplateIds = p.PropertyTemplateIds.Where(x => availableTemplateIds.Contains(x)).ToArray() }));
			return dtos;
		}
		public Task<IReadOnlyCollection<NotationConnectorDto>> GetAllNotationConnectors(CancellationToken cancellationToken = default)
		{
			return GetNotationConnectors(cancellationToken);
		}
		public async Task<IReadOnlyCollection<NotationConnectorDto>> GetNotationConnectors(CancellationToken cancellationToken,
			System.Linq.Expressions.Expression<Func<Domain.ProcessModeling.Entities.Configuration.NotationConnector, bool>>? predicate = null)
		{
			return await _dbContext.NotationConnectors.AsNoTracking()
				.MaybeWhere(predicate != null, predicate ?? (p => true))
				.Select(connector => new NotationConnectorDto(
					connector.Id,
					connector.NotationId,
					connector.NotationElementIdSource,
					connector.NotationElementIdTarget,
					connector.ConnectorType,
					connector.LineColor,
					connector.LineWeight,
					connector.IsArrowSourceEnabled,
					connector.IsArrowTargetEnabled,
					connector.SourceArrowType,
					connector.TargetArrowType,
					connector.LabelSource == null ? null : connector.LabelSource.Title,
					connector.LabelMiddle == null ? null : connector.LabelMiddle.Title,
					connector.LabelTarget == null ? null : connector.LabelTarget.Title,
					connector.Code,
					connector.LabelFontWeight,
					connector.LabelFontColor,
					connector.LabelFontStyle,
					connector.LineStyle))
				.ToArrayAsync(cancellationToken);
		}
		private async Task<IReadOnlyCollection<PropertyTemplateGroupGetDto>> GetAllPropertyTemplateGroups(bool onlyVisible = true,
		CancellationToken cancellationToken = default)
		{
			// With onlyVisible true, hidden groups are left out. Groups are ordered by Code, and
			// the template ids within a group by Row, then Column, then template title. Links
			// whose template is missing are skipped.
			return await _dbContext.PropertyTemplateGroups.AsNoTracking()
				.MaybeWhere(onlyVisible, p => p.IsVisible)
				.OrderBy(p => p.Code)
				.Include(p => p.PropertyTemplates!).ThenInclude(p => p.PropertyTemplate)
				.Select(p => new PropertyTemplateGroupGetDto(p.Id, p.Title, p.TitleEn, p.PropertyTemplates!
					.Where(p1 => p1.PropertyTemplate != null)
					.OrderBy(p1 => p1.Row).ThenBy(p1 => p1.Column).ThenBy(p1 => p1.PropertyTemplate!.Title)
					.Select(p1 => p1.PropertyTemplate!.Id).ToArray(),
					p.IsVisible, p.Icon))
				.ToArrayAsync(cancellationToken);
		}
		public async Task<IReadOnlyCollection<IdTitleDto<int>>> GetPropertyTemplateGroupUsages(Guid groupId, CancellationToken cancellationToken = default)
		{
			// The title ordering runs in memory after the query, so it follows .NET string
			// comparison rather than the database collation.
			return (await _dbContext.PropertyTemplatesInGroups.AsNoTracking()
				.Where(p => p.IdPropertyTemplateGroup == groupId && p.PropertyTemplate != null)
				.Select(p => new IdTitleDto<int>(p.IdPropertyTemplate, p.PropertyTemplate!.Title))
				.ToArrayAsync(cancellationToken))
				.OrderBy(p => p.Title)
				.ToArray();
		}
	}
}
