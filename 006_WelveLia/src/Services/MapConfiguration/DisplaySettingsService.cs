/*
 * Builds the read-only data behind the map display settings: property templates, levels, notations
 * with their elements, node templates, markers, property template groups and connectors. Most
 * public methods load rows and id mappings through helper methods of this partial class and hand
 * them to Get...Dtos builders, most of which produce dictionaries keyed by int. Where a user is
 * passed, property template ids go as strings to the access evaluation service, and the answer
 * narrows or shapes what comes back. GetAllEntities runs most of these loads once and packs every
 * result into one view model.
 */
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
		/// Returns node templates keyed by int, shaped by the operations the user holds on the
		/// property templates linked to them.
		/// </summary>
		public async Task<Dictionary<int, NodeTemplateDTO>> GetAvailableNodeTemplates(UserDto user, CancellationToken cancellationToken = default)
		{
			var nodeTemplates = await GetNodeTemplates(cancellationToken);
			var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);
			// The keys of the property-template-to-node-template mapping are checked as
			// PropertyTemplate resources, so they are sent as strings, the form the access service
			// takes.
			var templateIds = propertyTemplateNodeTemplateIds.Select(p => p.Key.ToString()).ToArray();
			// With an empty id list the access call is skipped and an empty modifier set is used,
			// so the builder sees no operation for any property template.
			var propertyTemplateModifiers = templateIds.NotEmpty()
				? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, templateIds,
					cToken: cancellationToken)
				: [];
			return GetNodeTemplateDtos(nodeTemplates, propertyTemplateNodeTemplateIds, propertyTemplateModifiers);
		}
		private readonly PSDatabaseContext _dbContext;
		/// <summary>
		/// Answers per-user access questions: which operations a user has on property templates and
		/// which org structure resources they can read.
		/// </summary>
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
		/// Builds level DTOs from the level settings plus three id mappings that link each level to
		/// notations, notation elements and node templates.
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
			var levelNotationIds = await GetLevelSettingsNotationIds(cancellationToken);
			// The list always starts with a fixed entry (id 0, level number 0, no notations,
			// localized CommonTitle), then one entry per level setting; a level with no notation
			// mapping gets an empty array through GetValueOrDefault rather than failing the
			// lookup.
			return [
				new LevelItemDto(0, 0, [], _localizer["CommonTitle"]),
					..levelSettings.Select(p => new LevelItemDto(p.Key, p.Value.LevelNumber, levelNotationIds.GetValueOrDefault(p.Key, []), p.Value.Name))];
		}
		public async Task<Dictionary<int, NotationElementDTO>> GetAllNotationElements(CancellationToken cancellationToken = default)
		{
			var data = await GetNotationElements(cancellationToken);
			return data;
		}
		/// <summary>
		/// Only the element query is narrowed by the filter; the node template, level and property
		/// template mappings and the notations are still loaded in full and passed to the builder.
		/// A null filter yields every element.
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
		private Task<NotationElementInnerDto[]> GetNotationElementsInternal(CancellationToken cancellationToken,
			System.Linq.Expressions.Expression<Func<Domain.ProcessModeling.Entities.Configuration.NotationElement, bool>>? filter = null)
			=> _dbContext.NotationElements.AsNoTracking().Where(filter ?? (p => true))
				.Select(p => new NotationElementInnerDto(p.Id, p.Name, p.DisplayName, p.IsActive, p.Type, p.SubType, p.NotationId, p.CanHaveChildren,
					new NotationElementStyleInnerDto(p.Styles.Id, p.Styles.Width, p.Styles.Height, p.Styles.TextColor, p.Styles.FillColor, p.Styles.BorderColor,
						p.Styles.BorderType, p.Styles.BorderDashed, p.Styles.FontSize, p.Styles.FontBold, p.Styles.FontItalic, p.Styles.FontUnderline, p.Styles.FontStrikethrough)))
				.ToArrayAsync(cancellationToken);

		/// <summary>
		/// Forwards to GetNotationWithElementsDto, where the notation id comes last in the argument
		/// order.
		/// </summary>
		public Task<NotationWithElementsDto> GetNotationWithElements(int notationId, UserDto user, CancellationToken cancellationToken = default)
			=> GetNotationWithElementsDto(user, cancellationToken, notationId);
		/// <summary>
		/// Notation names come from the static rules service; GetNotationDtos matches them against
		/// the stored notations, their elements and the level links.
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
			// Elements with a null NotationId are left out of the count, and a notation with no
			// elements or no connectors has no key in the matching dictionary. The two count
			// queries are awaited in turn because an EF Core DbContext does not allow concurrent
			// operations on one instance.
			var elementCounts = await _dbContext.NotationElements.Where(p => p.NotationId != null).GroupBy(p => p.NotationId!.Value).ToDictionaryAsync(p => p.Key, p => p.Count(), cancellationToken);
			var connectorCounts = await _dbContext.NotationConnectors.GroupBy(p => p.NotationId).ToDictionaryAsync(p => p.Key, p => p.Count(), cancellationToken);
			return GetNotationItemDtos(_staticRulesService.GetNotations(), await GetAllNotations(cancellationToken), elementCounts, connectorCounts,
				await GetLevelSettingsNotationIds(cancellationToken));
		}
		/// <summary>
		/// Access steps run in order: modifiers per property template, then catalog modifiers
		/// derived from them, then catalog data and org structure access for building the full
		/// DTOs.
		/// </summary>
		public async Task<Dictionary<int, PropertyTemplateFullDto>> GetAvailableProperties(UserDto user,
			CancellationToken cancellationToken)
		{
			var allPropertyTemplates = await GetAllPropertyTemplates(cancellationToken);
			var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);
			var templateIds = allPropertyTemplates.Select(p => p.Id.ToString()).ToArray();
			var propertyTemplateModifiers = templateIds.NotEmpty()
				? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, templateIds,
					cToken: cancellationToken)
				: [];
			var catalogModifiers = await GetCatalogModifiersByPropertyTemplates(user, allPropertyTemplates, propertyTemplateModifiers, cancellationToken);
			// Base types and data set primary and main fields are read only when at least one
			// catalog modifier exists; otherwise empty arrays are passed on.
			var baseTypes = catalogModifiers.NotEmpty()
				? await _dbContext.BaseTypes.AsNoTracking().ToArrayAsync(cancellationToken)
				: [];
			var dataSetPrimaryAndMainFields = catalogModifiers.NotEmpty()
				? await GetDataSetPrimaryAndMainFields(cancellationToken)
				: [];
			// The pattern is false only for a non-null, empty id set: no readable org structure
			// yields false, any ids such as [5] yield true, and null yields true.
			var hasOrgStructureAccess = (await _accessEvaluationService.GetAccessibleResourceIdsAsync(user, AccessRuleResourceType.OrgStructure, AccessRole.Reader, cancellationToken)) is not { Count: 0 }; // null: no filtering (an admin)
			return GetAvailablePropertyTemplateFullDtos(propertyTemplateModifiers, allPropertyTemplates, propertyTemplateNodeTemplateIds,
				catalogModifiers, dataSetPrimaryAndMainFields, baseTypes, hasOrgStructureAccess);
		}
		/// <summary>
		/// Repeats the load of GetAvailableProperties and the level, notation and element steps,
		/// reusing shared inputs across the builders instead of fetching them again.
		/// </summary>
		public async Task<DisplaySettingsViewModel> GetAllEntities(UserDto user, CancellationToken cancellationToken)
		{
			var allPropertyTemplates = await GetAllPropertyTemplates(cancellationToken);
			var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);
			var templateIds = allPropertyTemplates.Select(p => p.Id.ToString()).ToArray();
			var propertyTemplateModifiers = templateIds.NotEmpty()
				? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, templateIds,
					cToken: cancellationToken)
				: [];
			var catalogModifiers = await GetCatalogModifiersByPropertyTemplates(user, allPropertyTemplates, propertyTemplateModifiers, cancellationToken);
			var baseTypes = catalogModifiers.NotEmpty()
				? await _dbContext.BaseTypes.AsNoTracking().ToArrayAsync(cancellationToken)
				: [];
			var dataSetPrimaryAndMainFields = catalogModifiers.NotEmpty()
				? await GetDataSetPrimaryAndMainFields(cancellationToken)
				: [];
			var hasOrgStructureAccess = (await _accessEvaluationService.GetAccessibleResourceIdsAsync(user, AccessRuleResourceType.OrgStructure, AccessRole.Reader, cancellationToken)) is not { Count: 0 }; // null: no filtering (an admin)
			var propertyTemplateDtos = GetAvailablePropertyTemplateFullDtos(propertyTemplateModifiers, allPropertyTemplates, propertyTemplateNodeTemplateIds,
				catalogModifiers, dataSetPrimaryAndMainFields, baseTypes, hasOrgStructureAccess);

			var levelSettings = await GetLevelSettings(cancellationToken);
			var levelSettingNotationIds = await GetLevelSettingsNotationIds(cancellationToken);
			var levelSettingNotationElementIds = await GetLevelSettingsNotationElementIds(cancellationToken);
			var levelSettingNodeTemplateIds = await GetLevelSettingsNodeTemplateIds(cancellationToken);
			var levelSettingDtos = GetLevelSettingDtos(levelSettings, levelSettingNotationIds, levelSettingNotationElementIds, levelSettingNodeTemplateIds);

			var allNotations = await GetAllNotations(cancellationToken);
			// Loaded once without a filter and used both for the notation DTOs and for the
			// notation element DTOs.
			var allNotationElements = await GetNotationElementsInternal(cancellationToken);
			var availableNotationNames = _staticRulesService.GetNotations();
			var notationDtos = GetNotationDtos(availableNotationNames, allNotations, allNotationElements, levelSettingNotationIds);

			var notationElementNodeTemplateIds = await GetNotationElementNodeTemplateIds(cancellationToken);
			var notationElementPropertyTemplateIds = await GetNotationElementPropertyTemplateIds(cancellationToken);
			var notationElementDtos = GetNotationElementDtos(allNotationElements, allNotations, notationElementNodeTemplateIds,
				levelSettingNotationElementIds, notationElementPropertyTemplateIds);

			var nodeTemplates = await GetNodeTemplates(cancellationToken);
			// Node templates reuse the property template modifiers computed above, so the access
			// service is asked only once for the whole view model.
			var nodeTemplateDtos = GetNodeTemplateDtos(nodeTemplates, propertyTemplateNodeTemplateIds, propertyTemplateModifiers);
			var markerDtos = GetMarkersDtos();

			// Passing false includes templates that are not visible, unlike
			// GetAvailablePropertyTemplateGroups. Each group's template ids are then cut down to
			// those with an entry in propertyTemplateModifiers.
			var groups = await GetAllPropertyTemplateGroups(false, cancellationToken);
			// Example: a group with template ids [3, 7] when the modifiers hold only key "3"
			// becomes [3]. A group whose ids all drop out is kept with an empty array.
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
		static readonly string[] MANAGED_NOTATION_NAMES = [];
		static readonly HashSet<string> RESET_NODE_TEXTS = [];

		public async Task<IReadOnlyCollection<PropertyTemplateGroupGetDto>> GetAvailablePropertyTemplateGroups(UserDto user, CancellationToken cancellationToken = default)
		{
			// Only visible groups are read here; the readable-resource check then works on int
			// ids, so no string conversion is needed when filtering.
			var groups = await GetAllPropertyTemplateGroups(true, cancellationToken);
			var templateIds = groups.SelectMany(p => p.PropertyTemplateIds).Select(p => p.ToString()).ToArray();
			// With no template ids in any group the access call is skipped, and every group ends
			// up with an empty id list.
			var availableTemplateIds = templateIds.NotEmpty()
				? await _accessEvaluationService.FilterReadableResources<int>(user, AccessRuleResourceType.PropertyTemplate, templateIds, false, cancellationToken)
				: [];
			List<PropertyTemplateGroupGetDto> dtos = new();
			// Groups are never removed, only their template id lists are cut to readable ids;
			// example: readable ids {2} turn [2, 9] into [2].
			dtos.AddRange(groups.Select(p => p with { PropertyTemplateIds = p.PropertyTemplateIds.Where(x => availableTemplateIds.Contains(x)).ToArray() }));
			return dtos;
		}
		/// <summary>
		/// Passes no predicate, so the connector query gets null as its filter.
		/// </summary>
		public Task<IReadOnlyCollection<NotationConnectorDto>> GetAllNotationConnectors(CancellationToken cancellationToken = default)
		{
			return GetNotationConnectors(cancellationToken);
		}
		public async Task<IReadOnlyCollection<NotationConnectorDto>> GetNotationConnectors(CancellationToken cancellationToken,
			System.Linq.Expressions.Expression<Func<Domain.ProcessModeling.Entities.Configuration.NotationConnector, bool>>? predicate = null)
		{
			// The predicate is handed on unchanged to GetConnectorsAsync.
			return await GetConnectorsAsync(predicate, cancellationToken);
		}
		private async Task<IReadOnlyCollection<PropertyTemplateGroupGetDto>> GetAllPropertyTemplateGroups(bool onlyVisible = true,
		CancellationToken cancellationToken = default)
		{
			// The onlyVisible flag defaults to true; GetAllEntities passes false to include hidden
			// templates too.
			return await Get(onlyVisible, cancellationToken);
		}
		public async Task<IReadOnlyCollection<IdTitleDto<int>>> GetPropertyTemplateGroupUsages(Guid groupId, CancellationToken cancellationToken = default)
		{
			// Returns id and title pairs for the places where the given property template group is
			// used in display options.
			return await GetPropertyDisplayOptionsAsync(groupId, cancellationToken);
		}
	}
}
