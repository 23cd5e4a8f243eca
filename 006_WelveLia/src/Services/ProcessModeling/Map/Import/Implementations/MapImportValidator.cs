/*
 * Checks an imported process-map package and gathers localized errors instead of throwing.
 * Validate checks the root map first: that it exists, that its notation matches, and, when a
 * variant is set, that it uses only allowed C4 element types. It then runs ValidateMap on every
 * map. ValidateMap checks parent-node and connector references against the nodes of all maps. It
 * hands property checks to the property validation service, and the Get*Errors helpers turn that
 * service's results into errors. The collected errors are de-duplicated by message before they are
 * returned.
 */
using System.Collections.Frozen;

using WelveLia.Localization;

using MapsterMapper;

using Microsoft.Extensions.Localization;

using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Map.Import;

using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.Services.ProcessModeling.Map.Import.Implementations;

internal sealed class MapImportValidator : IMapImportValidator, IScopedService
{
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IPropertyValidationService _propValidationService;

    public MapImportValidator(
        IMapper mapper,
        IStringLocalizer<SharedResource> localizer,
        IPropertyValidationService propValidationService)
    {
        _mapper = mapper;
        _localizer = localizer;
        _propValidationService = propValidationService;
    }

    /// <summary>
    /// The root-map checks pass true as the last error argument, and the per-map checks pass false.
    /// </summary>
    public async Task<MapImportValidationResult> Validate(
        MapImportContext context,
        PSImportModel importModel,
        CancellationToken cancelToken)
    {
        List<MapValidationError> errors = [];

        // SingleOrDefault returns null when no map lacks a parent node. It throws
        // InvalidOperationException when two or more maps lack one.
        ExportMap? rootMap = importModel.Maps.SingleOrDefault(m => m.ParentNodeId == null);
        // Nodes come from every map, with nested children flattened, so a map's ParentNodeId can
        // resolve to a node held in any other map.
        ExportNode[] nodes = [.. importModel.Maps
            .SelectMany(map => map.Nodes)
            .Flatten(node => node.Children ?? [])];

        if (rootMap == null)
        {
            errors.Add(new MapValidationError(context.MapId.ToString(), "Root Map", "InvalidStructure", _localizer["InitialMapNotFound"], true));
        }

        // If rootMap is null, Equals(null) returns false, so a missing root also adds an
        // InvalidNotation error. The match ignores case, so "bpmn" matches "BPMN".
        bool notationMatch = context.Notation.Equals(rootMap?.Notation, StringComparison.OrdinalIgnoreCase);

        if (!notationMatch)
        {
            errors.Add(new MapValidationError(context.MapId.ToString(), "Root Map", "InvalidNotation", _localizer["TypeOfNotationNotMatch"], true));
        }
        
        // This block runs only when the notation matched, which means rootMap was found.
        if (notationMatch && context.NotationVariant != null)
        {
            List<string> invalidElements = GetInvalidC4Elements(rootMap, context.NotationVariant);
            if (invalidElements.Count > 0)
            {
                errors.Add(new MapValidationError(
                    context.MapId.ToString(),
                    "Root Map",
                    "InvalidNotationVariant",
                    _localizer["C4ElementTypeNotAllowedForVariant", string.Join(", ", invalidElements), context.NotationVariant],
                    true));
            }
        }

        foreach (ExportMap map in importModel.Maps)
        {
            MapValidationError[] mapErrors = await ValidateMap(map, nodes, importModel.Configuration, cancelToken);
            errors.AddRange(mapErrors);
        }

        // DistinctBy keeps the first error for each message text. If two maps miss the same file,
        // the message text is identical, so only the first map's entry survives.
        return new MapImportValidationResult(errors.DistinctBy(error => error.ErrorMessage));
    }

    /// <summary>
    /// Pairs each node property with its node type, node id and template id. The template is the
    /// first one whose Name or DisplayName matches the property. With no match, or no config, the
    /// template id is 0. Nodes whose Properties is null add nothing.
    /// </summary>
    public Task<PropertyValidationResultDto> ValidateProperties(
        ExportMap map,
        Configuration? config,
        CancellationToken cancelToken)
    {
        IEnumerable<ExportNode> nodes = map.Nodes.Flatten(node => node.Children ?? []);
        PropertyWithNodeContext[] properties = [.. nodes.SelectMany(node =>
            node.Properties?.Select(prop =>
            {
                ExportPropertyTemplate? template = config?.PropertyTemplates.FirstOrDefault(template =>
                    template.Name == prop.Name || template.DisplayName == prop.DisplayName);
                // new Guid throws FormatException if a node Id is not GUID text.
                return new PropertyWithNodeContext
                {
                    NodeType = node.Type,
                    NodeId = new Guid(node.Id),
                    Property = _mapper.Map<NodePropertyState>(prop) with { PropertyTemplateId = template?.Id ?? 0 }
                };
            }) ?? [])];
        // A null config or a null template list gives an empty template array.
        PropTemplateValidationDto[] templates = config?.PropertyTemplates?.Select(template => new PropTemplateValidationDto
        {
            Name = template.Name,
            TemplateId = template.Id,
            TypeId = template.TypeId,
            DisplayName = template.DisplayName,
        })?.ToArray() ?? [];

        // Returns the service's task directly instead of awaiting it here.
        return _propValidationService.ValidatePropertiesAsync(properties, templates, cancelToken);
    }

    private async Task<MapValidationError[]> ValidateMap(
        ExportMap map,
        ExportNode[] nodes,
        Configuration? config,
        CancellationToken token)
    {
        List<MapValidationError> errors = [];
        // The id set covers the nodes of all maps and is rebuilt on every call.
        HashSet<string> nodeIds = nodes.Select(node => node.Id).ToHashSet();

        // The root map has no ParentNodeId, so it skips this check.
        if (map.ParentNodeId != null && !nodeIds.Contains(map.ParentNodeId))
        {
            errors.Add(new MapValidationError(map.ParentNodeId, map.Name ?? "", "MissingMap", _localizer["ParentMapNodeNotFound", map.ParentNodeId], false));
        }

        // A connector is reported once if either endpoint id is not a known node. A null
        // Connectors list adds nothing.
        foreach (ExportConnector connector in map.Connectors?.Where(connector =>
            !nodeIds.Contains(connector.SourceNodeId) || !nodeIds.Contains(connector.TargetNodeId)) ?? [])
        {
            errors.Add(new MapValidationError(map.ParentNodeId, map.Name ?? "", "MissingNode", _localizer["ConnectorNodeNotFound", connector.Id], false));
        }

        // Property validation only sees this map's own nodes, flattened, so each map calls the
        // service separately.
        PropertyValidationResultDto validation = await ValidateProperties(map, config, token);
        // Errors come out in a fixed order: reference errors, then org-structure, file, catalog
        // and template errors.
        return [.. errors, .. GetOssErrors(map, validation), .. GetFileErrors(map, validation), .. GetCatalogErrors(map, validation), .. GetTemplateErrors(map, validation)];
    }

    private MapValidationError[] GetCatalogErrors(
        ExportMap importedMap,
        PropertyValidationResultDto validation)
    {
        List<MapValidationError> errors = [];

        // Missing catalog data sets and missing records become separate error codes. The record
        // message includes the record's last known main value and its data set name.
        errors.AddRange(validation.CatalogValidation.MissingDataSets
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "MissingDataSet", _localizer["ImportedDataSetNotFound", error.DataSetName], false)));

        errors.AddRange(validation.CatalogValidation.MissingRecords
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "MissingRecord", _localizer["ImportedDataSetRecordNotFound", error.LastKnownMainValue, error.DataSetName], false)));

        return [.. errors];
    }

    private MapValidationError[] GetOssErrors(
        ExportMap importedMap,
        PropertyValidationResultDto validation)
    {
        List<MapValidationError> errors = [];

        // These errors reuse the MissingDataSet and MissingRecord codes but use org-structure
        // message keys. Only the catalog version of the record message names the data set.
        errors.AddRange(validation.OrgStructureValidation.MissingDataSets
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "MissingDataSet", _localizer["ImportedOssDataSetNotFound", error.DataSetName], false)));

        errors.AddRange(validation.OrgStructureValidation.MissingRecords
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "MissingRecord", _localizer["ImportedOssRecordNotFound", error.LastKnownMainValue], false)));

        return [.. errors];
    }

    private MapValidationError[] GetFileErrors(
        ExportMap importedMap,
        PropertyValidationResultDto validationResult)
    {
        // Produces one MissingFile error per missing file, named by file name.
        return [.. validationResult.FileValidation.MissingFiles
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "MissingFile", _localizer["ImportedFileNotFound", error.FileName], false))];
    }

    /// <summary>
    /// Returns the distinct node types, children included, that the variant's allowed set does not
    /// contain. A null map or an unknown variant returns an empty list, so nothing is reported. A
    /// disallowed type used on three nodes is listed once, because Distinct runs first.
    /// </summary>
    private static List<string> GetInvalidC4Elements(ExportMap? map, string variant)
    {
        if (map == null || !C4Elements.ElementsByVariant.TryGetValue(variant, out FrozenSet<string>? allowedTypes))
        {
            return [];
        }

        var usedTypes = map.Nodes
            .Flatten(node => node.Children ?? [])
            .Select(node => node.Type)
            .Distinct()
            .ToList();

        return [.. usedTypes.Where(type => !allowedTypes.Contains(type))];
    }

    /// <summary>
    /// Template errors come in three kinds: missing, type changed and unlinked. Only the unlinked
    /// message also names the node type.
    /// </summary>
    private MapValidationError[] GetTemplateErrors(
        ExportMap importedMap,
        PropertyValidationResultDto validation)
    {
        List<MapValidationError> errors = [];

        errors.AddRange(validation.TemplateValidation.MissingTemplates
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "MissingTemplate", _localizer["ImportedPropTemplateNotFound", error.TemplateDisplayName], false)));

        errors.AddRange(validation.TemplateValidation.TypeChangedTemplates
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "TemplateTypeChanged", _localizer["ImportedPropTemplateTypeChanged", error.TemplateDisplayName], false)));

        errors.AddRange(validation.TemplateValidation.UnlinkedTemplates
            .Select(error => new MapValidationError(
                importedMap.ParentNodeId, importedMap.Name ?? "",
                "TemplateUnlinked", _localizer["ImportedPropTemplateUnlinked", error.TemplateDisplayName, error.NodeType], false)));

        return [.. errors];
    }
}
