/*
 * Brings the properties and callouts of an imported map into line with the target configuration.
 * Actualize validates the map's properties against the configuration and turns the result into
 * update and nullify actions. It then flattens the node tree and, for each property, applies its
 * matching updates first and its nullifications second. Callouts only lose template names, and
 * only for whole-template clears. All changes are made in place on the exported objects. An action
 * whose index falls beyond a list's end is skipped.
 */
using System.Runtime.InteropServices;
using MapsterMapper;
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Common.Interfaces;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.ProcessModeling.Map.Import.Implementations;

using static WelveLia.Application.DTOs.ProcessModeling.Versioning.PropertyFieldType;

internal sealed class MapImportPropertiesActualizer : IMapImportPropertiesActualizer, IScopedService
{
    private readonly IMapper _mapper;
    private readonly IMapImportValidator _validator;

    public MapImportPropertiesActualizer
    (
        IMapper                mapper,
        IMapImportValidator    validator
    )
    {
        _mapper    = mapper;
        _validator = validator;
    }

    public async Task Actualize(ExportMap importedMap, Configuration config, CancellationToken cancelToken)
    {
        PropertyValidationResultDto propValidation = await _validator.ValidateProperties(importedMap, config, cancelToken);
        PropsActualizationDataBuilder actualizer   = new(propValidation);
        PropertyActualizationData     actualization = actualizer.Build();


        // Children left null count as leaves. The tree is flattened once into an array, so both
        // lazy SelectMany sequences below walk the same node set.
        ExportNode[] flatNodes = importedMap.Nodes.Flatten(node => node.Children ?? []).ToArray();

        IEnumerable<ExportCallout>  callouts   = flatNodes.SelectMany(node => node.Callouts    ?? []);
        IEnumerable<ExportProperty> properties = flatNodes.SelectMany(node => node.Properties ?? []);

        foreach (ExportProperty property in properties)
        {
            // Actions are matched to a property by PropertyId alone. Updates run before
            // nullifications, so an update's index still refers to the list as it was before any
            // removal.
            var updates = actualization.UpdateActions
                .Where(action => action.PropertyId == property.PropertyId);

            var nullifications = actualization.NullifyActions
                .Where(action => action.PropertyId == property.PropertyId);

            Apply(property, updates);
            Apply(property, nullifications);
        }

        // Only whole-property clears (FieldType Template) touch callouts. A callout loses a template
        // name when it matches either the template name or its display name.
        foreach (ExportCallout callout in callouts)
        {
            var nullifications = actualization.NullifyActions
                .Where(action => action.FieldType is Template)
                .Where(action => CollectionsMarshal.AsSpan(callout.PropertyTemplateNames).ContainsAny(action.TemplateName, action.TemplateDisplayName));

            Apply(callout, nullifications);
        }
    }

    private void Apply(ExportProperty property, IEnumerable<PropertyNullifyAction> nullifications)
    {
        foreach (var nullifyAction in nullifications)
        {
            // A missing IndexInList falls back to 0, the first element.
            int index = nullifyAction.IndexInList ?? 0;

            if (nullifyAction.FieldType is Catalog)
            {
                // When the list is null, the removal runs on a new empty list and changes nothing
                // on the property. The same holds for the other field types.
                TryRemoveAt(property.CatalogValues ?? [], index);
            }

            // Nullify actions run in sequence. Each removal shifts later items down, so a
            // following action's index points into the already shortened list.
            if (nullifyAction.FieldType is PropertyFieldType.OrgStruct)
            {
                TryRemoveAt(property.OrgStructValues ?? [], index);
            }

            if (nullifyAction.FieldType is File)
            {
                TryRemoveAt(property.FileEntities ?? [], index);
            }

            // A Template clear ignores the index and wipes the whole property.
            if (nullifyAction.FieldType is Template)
            {
                ClearProperty(property);
            }
        }
    }

    private void Apply(ExportProperty property, IEnumerable<PropertyUpdateAction> updates)
    {
        foreach (var updateAction in updates)
        {
            int index = updateAction.IndexInList ?? 0;

            if (updateAction.FieldType is Catalog)
            {
                // Mapster converts the new DTO value into the export shape before it replaces the
                // element at the index.
                var catalog = _mapper.Map<ExportProperty.CatalogValue>(updateAction.NewCatalogValue);
                TryUpdateAt(property.CatalogValues ?? [], index, catalog);
            }

            if (updateAction.FieldType is PropertyFieldType.OrgStruct)
            {
                var orgStruct = _mapper.Map<ExportProperty.OrgStructValue>(updateAction.NewOrgStructValue);
                TryUpdateAt(property.OrgStructValues ?? [], index, orgStruct);
            }

            if (updateAction.FieldType is File)
            {
                var file = _mapper.Map<ExportProperty.FileEntity>(updateAction.NewFileValue);
                TryUpdateAt(property.FileEntities ?? [], index, file);
            }
        }
    }

    private void Apply(ExportCallout callout, IEnumerable<PropertyNullifyAction> nullifications)
    {
        foreach (var nullifyAction in nullifications)
        {
            // Finds the first position holding either name. Each action removes at most one
            // occurrence.
            int index = CollectionsMarshal.AsSpan(callout.PropertyTemplateNames).IndexOfAny(nullifyAction.TemplateName, nullifyAction.TemplateDisplayName);

            if (index != -1)
            {
                TryRemoveAt(callout.PropertyTemplateNames, index);
            }
        }
    }

    private static void TryRemoveAt<T>(IList<T> list, int index) where T : class
    {
        // An index at or past Count is ignored rather than throwing.
        if (index >= list.Count)
        {
            return;
        }

        list.RemoveAt(index);
    }

    private static void TryUpdateAt<T>(IList<T> list, int index, T value) where T : class
    {
        // Like TryRemoveAt, an out-of-range index leaves the list untouched, so no element is
        // appended.
        if (index >= list.Count)
        {
            return;
        }

        list[index] = value;
    }

    private static void ClearProperty(ExportProperty property)
    {
        // Value becomes an empty string. The three lists are replaced with new empty lists rather
        // than cleared.
        property.Value             = "";
        property.FileEntities      = [];
        property.CatalogValues     = [];
        property.OrgStructValues   = [];
    }
}
