/*
 * Serves the map configuration HTTP API: notations, levels, notation elements, node templates,
 * property types, display settings and connector styles. Most actions hand straight off to an
 * injected service and return its result. GetMapConfigurationSettings instead joins four service
 * results into one flat keyed dictionary for a single notation. The two connector style writes
 * persist first and then push a map configuration refresh through SignalRService. The class-level
 * attributes apply to every action, and some actions also require an extra permission or a pro
 * licence.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.UserAuth;

using ModulesPermissionsConstants = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers;

/// <summary>
/// Each route is filled from the action's ActionName, so the display-settings action is served at
/// api/v0/map-configuration/display-settings.
/// </summary>
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Route("api/v0/map-configuration/[action]")]
[Tags("Map Configurations API")]
[ApiController]
public class MapConfigurationApiController : ControllerBase
{
    /// <summary>
    /// Services used by more than one action are held as fields; services needed by one action only
    /// are taken as [FromServices] parameters.
    /// </summary>
    private readonly ILevelService                      _lvlService;
    private readonly IPropertyTypeService               _propertyTypeService;
    private readonly ISystemStaticRulesService          _staticRulesService;
    private readonly IDisplaySettingsService            _displaySettingsService;
    private readonly IDisplaySettingsBuilder            _optimizedDisplaySettingsBuilder;
    private readonly ICanvasPropertyDisplaySettingsService _canvasPropertyDisplaySettingsService;

    public MapConfigurationApiController(
        IPropertyTypeService               propertyTypeService,
        ISystemStaticRulesService          staticRulesService,
        ILevelService                      lvlService,
        IDisplaySettingsService            displaySettingsService,
        IDisplaySettingsBuilder            optimizedDisplaySettingsBuilder,
        ICanvasPropertyDisplaySettingsService canvasPropertyDisplaySettingsService)
    {
        _propertyTypeService           = propertyTypeService;
        _staticRulesService            = staticRulesService;
        _lvlService                    = lvlService;
        _displaySettingsService        = displaySettingsService;
        _optimizedDisplaySettingsBuilder = optimizedDisplaySettingsBuilder;
        _canvasPropertyDisplaySettingsService = canvasPropertyDisplaySettingsService;
    }

    [HttpGet]
    [ActionName("display-settings")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<OptimizedDisplaySettingsDto> GetDisplaySettings(CancellationToken cancellationToken)
    {
        // The current principal is wrapped in a UserDto, so the built settings are tied to the
        // calling user.
        var result = await _optimizedDisplaySettingsBuilder.BuildAsync(new UserDto(User), cancellationToken);
        return result;
    }

    [HttpGet]
    [ActionName("canvas-property-settings")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IReadOnlyCollection<CanvasPropertyDisplaySettingDto>> GetCanvasPropertySettings(CancellationToken cancellationToken)
    {
        var result = await _canvasPropertyDisplaySettingsService.GetAll(cancellationToken);
        return result;
    }

    /// <summary>
    /// This shares its action name with the GET above, so one URL reads or writes depending on the
    /// HTTP verb; writing also requires the edit permission.
    /// </summary>
    [HttpPut]
    [ActionName("canvas-property-settings")]
    [ActionAccessByPermission(
        nameof(ModulesPermissionsConstants.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey))]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> SaveCanvasPropertySettings(
        [FromBody] CanvasPropertyDisplaySettingSaveDto dto,
        CancellationToken cancellationToken)
    {
        await _canvasPropertyDisplaySettingsService.Save(dto, cancellationToken);
        return NoContent();
    }
    
    [HttpGet]    
    [ActionName("map-configuration-rules")]
    public IActionResult GetMapRules()
    {
        // All four rule sets come from static NotationRules calls, so nothing is awaited and the
        // caller's identity plays no part.
        return Ok(new
        {
            NodePlacementRules   = NotationRules.GetNodePlacementRules(),
            ConnectionRules      = NotationRules.GetConnectionRules(),
            TypeReplacementRules = NotationRules.GetTypeReplacementRules(),
            QuickCreationRules   = NotationRules.GetQuickCreationRules()
        });
    }

    /// <summary>
    /// The route has no id segment, so id is bound from the query string.
    /// </summary>
    [HttpGet]
    [ActionName("get-notation-settings")]
    [ActionAccessByPermission(
        nameof(ModulesPermissionsConstants.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsViewKey))]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> GetMapConfigurationSettings(int id, CancellationToken cancellationToken)
    {
        // The four lookups run one after another; the node templates lookup is the only one given
        // the current user.
        var levels = await _displaySettingsService.GetAllLevels(cancellationToken);
        var notations = await _displaySettingsService.GetAvailableNotations(cancellationToken);
        var notationElements = await _displaySettingsService.GetAllNotationElements(cancellationToken);
        var nodeTemplates = await _displaySettingsService.GetAvailableNodeTemplates(new UserDto(User), cancellationToken);

        // Level 0 gets no per-level keys below, yet LevelCount in the response still counts it.
        var levelsThanZero = levels.Where(lvl => lvl.Value.LevelNumber != 0).ToArray();
        var nodeTemplatesArray = nodeTemplates.Select(x => x.Value).ToArray();
        // A missing id yields a default pair whose Value is null, which gives 404 rather than an
        // exception.
        var notationDto = notations.FirstOrDefault(nn => nn.Key == id).Value;
        if (notationDto == null)
            return NotFound();
        
        // Both name and displayName take the notation's Name.
        var settings = new Dictionary<string, object>
        {
            { "id", notationDto.Id },
            { "name", notationDto.Name },
            { "displayName", notationDto.Name },
            { "isActive", notationDto.IsActive }
        };

        // Each level adds three keys suffixed with its number; level 2 gives levelStatus2,
        // levelStatusTemplate2 and levelTemplate2. Two levels with the same number would make
        // Dictionary.Add throw.
        foreach (var (_, level) in levelsThanZero)
        {
            var levelNumber = level.LevelNumber;
            settings.Add($"levelStatus{levelNumber}", notationDto.LevelSettings.Contains(level.Id));
            // At notation level these two keys are always false and null; only the children carry
            // real template data.
            settings.Add($"levelStatusTemplate{levelNumber}", false);
            settings.Add($"levelTemplate{levelNumber}", null);
        }

        var children = new List<Dictionary<string, object>>();
        foreach (var notationElementId in notationDto.NotationElements)
        {
            // Element ids that have no entry in the element lookup are skipped without error.
            var found = notationElements.TryGetValue(notationElementId, out var notationElement);

            // Elements whose names are in HIDDEN_IN_LEVEL_SETTINGS are left out of the children,
            // though they still count in GetNotations' ElementsCount.
            if (found && !NotationElementVisibility.HIDDEN_IN_LEVEL_SETTINGS.Contains(notationElement.Name))
            {
                var child = new Dictionary<string, object>
                {
                    { "id", notationElement.Id },
                    { "name", notationElement.Name },
                    { "displayName", notationElement.DisplayName },
                    { "isActive", notationElement.IsActive },
                    { "canHaveChildren", notationElement.CanHaveChildren },
                    { "type", notationElement.Type },
                    { "subType", notationElement.SubType },
                    { "styles", notationElement.Styles }
                };
                // Each child gets the same level-number suffixes as the notation, so the client
                // can read both by level.
                foreach (var levelThanZero in levelsThanZero)
                {
                    var levelNumber = levelThanZero.Value.LevelNumber;
                    child.Add($"levelStatus{levelNumber}", notationElement.LevelSettings.Contains(levelThanZero.Value.Id));
                    // The first node template matching both this element and this level is used;
                    // with no match the key holds null.
                    var template = nodeTemplatesArray.FirstOrDefault(x =>
                        x.NotationElementId == notationElement.Id && x.LevelId == levelThanZero.Value.Id);
                    child.Add($"levelStatusTemplate{levelNumber}", template);
                    // A matched template with three properties gives levelProps2 = 3; a null
                    // template or null Properties gives 0.
                    child.Add($"levelProps{levelNumber}", template?.Properties?.Count() ?? 0);
                }

                children.Add(child);
            }
        }

        // The lowercase compare means "BPMN" or "Bpmn" also match. Only that notation is sorted,
        // by type, then subType, then displayName; other notations keep the order of their
        // NotationElements list.
        if (notationDto.Name.ToLower() == "bpmn")
            children = children.OrderBy(child => (
                child.GetValueOrDefault("type"),
                child.GetValueOrDefault("subType"),
                child.GetValueOrDefault("displayName")
            )).ToList();
        
        settings.Add("children", children);
        // canManageRule is true only when the static notation features contain the string "rule".
        var response = Ok(new
        {
            Name = notationDto.Name,
            Data = settings,
            LevelCount = levels.Count,
            IsRulesActive = notationDto.IsRulesActive,
            canManageRule = _staticRulesService.GetNotationsFeature().Contains("rule")
        });

        return response;
    }

    [HttpGet]
    [ActionName("get-notations")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> GetNotations(CancellationToken cancellationToken)
    {
        var notations = await _displaySettingsService.GetAvailableNotations(cancellationToken);
        // ElementsCount counts every id in the notation's element list, including hidden ones and
        // ids with no element behind them.
        return Ok(notations.Select(ntn => new
        {
            Id = ntn.Value.Id,
            Name = ntn.Value.Name,
            IsActive = ntn.Value.IsActive,
            ElementsCount = ntn.Value.NotationElements.Count()
        }));
    }

    [HttpGet]
    [ActionName("notations")]
    public async Task<IReadOnlyCollection<NotationItemDto>> GetNotationItems(CancellationToken cancellationToken)
    {
        return await _displaySettingsService.GetAvailableNotationItems(cancellationToken);
    }

    /// <summary>
    /// Needs both a pro licence and the edit permission, on top of the class-level checks.
    /// </summary>
    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission(
        nameof(ModulesPermissionsConstants.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey))]
    [ActionName("notations/connectors/{connectorId}/style")]
    public async Task<IActionResult> UpdateNotationConnector(
        [FromRoute] Guid connectorId,
        [FromBody] NotationConnectorStyleDto dto,
        [FromServices] INotationConnectorService notationConnectorService,
        [FromServices] SignalRService signalRService,
        CancellationToken cancellationToken)
    {
        // The style is saved before the broadcast, so if saving throws no refresh is sent.
        await notationConnectorService.UpdateStyles(connectorId, dto, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }

    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission(
        nameof(ModulesPermissionsConstants.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey))]
    [ActionName("notations/connectors/{connectorId}/style/reset")]
    public async Task<NotationConnectorStyleDto> ResetNotationConnector(
        [FromRoute] Guid connectorId,
        [FromServices] INotationConnectorService notationConnectorService,
        [FromServices] SignalRService signalRService,
        CancellationToken cancellationToken)
    {
        // Reset returns the connector style as it stands after the reset, and clients are then
        // told to reload the map configuration.
        var result = await notationConnectorService.ResetStyles(connectorId, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);

        return result;
    }

    [HttpGet]
    [ActionName("notations/{notationId}")]
    public async Task<NotationWithElementsDto> GetNotationWithElements(
        [FromRoute] int notationId,
        CancellationToken cancellationToken)
    {
        // The user is passed along, so the returned elements can differ between callers.
        return await _displaySettingsService.GetNotationWithElements(
            notationId,
            new UserDto(User),
            cancellationToken);
    }

    [HttpGet]
    [ActionName("levels")]
    public async Task<IReadOnlyCollection<LevelItemDto>> GetLevelItems(CancellationToken cancellationToken)
    {
        return await _displaySettingsService.GetAllLevelItems(cancellationToken);
    }

    [HttpGet]
    [ActionName("get-settings")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSettings(
        [FromServices] IPropertyTemplateService propertyTemplateService,
        CancellationToken cancellationToken)
    {
        // Level count, property types and property features are fetched separately and returned
        // together as one anonymous object.
        var levelsCount = await _lvlService.GetCount(cancellationToken);
        var propTypes   = await _propertyTypeService.GetAll(cancellationToken);
        var propertyFeatures = _staticRulesService.GetPropertyFeatures();
        return Ok(new
        {
            LevelsCount      = levelsCount,
            Types            = propTypes,
            PropertyFeatures = propertyFeatures
        });
    }
}
