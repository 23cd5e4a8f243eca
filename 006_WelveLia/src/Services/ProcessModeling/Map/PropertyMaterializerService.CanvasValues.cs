/*
 * Builds property lists and canvas display values for process-map nodes. It combines stored
 * per-element values, property templates and values supplied by an object instance source. In
 * drawer mode, the stored values for the requested templates are loaded first, and the source
 * values for that node are then laid over them. For the canvas, templates come from the nodes'
 * types, and the inheritance resolver computes one template's values across the map. The batch
 * object-source step is applied over those values, and nodes still lacking a value fall back to
 * their own stored values. The all-values path hands the collection step to another method and
 * only turns each collected item into a DTO with joined display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using WelveLia.Services.Interfaces;
using WelveLia.Projections.Models.Properties;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map
{
    /// <summary>
    /// Общий сервис материализации свойств узлов графа процессов:
    ///
    /// - GetNodePropertiesByTemplateIdsAsync — drawer-режим: свойства конкретного узла
    ///   по списку шаблонов с учётом объектно-привязного источника.
    /// - GetCanvasPropertyValuesAsync — значения одного свойства для канваса (inheritance +
    ///   объектно-привязный источник + собственные значения узлов).
    /// - GetAllCanvasPropertyValuesAsync — батч помощь для карты (все узлы + связи).
    ///
    /// Делегирует batch-резолвинг IPropertyInheritanceResolver.
    /// </summary>
    public partial class PropertyMaterializerService : IPropertyMaterializerService
    {
        /// <summary>
        /// Lays source-owned values over a property list keyed by template id and makes each
        /// touched property read-only. An existing entry is copied with the new Value and
        /// IsAllowToEdit set to false. A template missing from the list is added with an empty
        /// PropertyId. An input list holding two entries for one template makes ToDictionary throw.
        /// </summary>
        private static List<PropertyWithInheritanceDto> ApplyObjectSourceValues(
            List<PropertyWithInheritanceDto> properties,
            ObjectInstanceResolution instance)
        {
            var propertyByTemplateId = properties
                .ToDictionary(property => property.PropertyTemplateId);

            foreach (var value in instance.SourceOwnedProperties)
            {
                propertyByTemplateId[value.PropertyTemplateId] = propertyByTemplateId.TryGetValue(
                    value.PropertyTemplateId,
                    out var existing)
                    ? existing with
                    {
                        Value = value.Value,
                        IsAllowToEdit = false
                    }
                    : new PropertyWithInheritanceDto
                    {
                        PropertyId = Guid.Empty,
                        PropertyTemplateId = value.PropertyTemplateId,
                        Value = value.Value,
                        IsAllowToEdit = false
                    };
            }

            return propertyByTemplateId.Values.ToList();
        }

        /// <summary>
        /// Returns one blank NodePropertyState per template, in template order, with only
        /// PropertyTemplateId set. This gives every template a slot before stored values are merged
        /// in.
        /// </summary>
        private static List<NodePropertyState> CreatePropertyScaffold(
            List<PropertyTemplateInfo> templates,
            Guid nodeId)
        {
            return templates
                .Select(t => new NodePropertyState
                {
                    PropertyId = Guid.Empty,
                    PropertyTemplateId = t.PropertyTemplateId,
                    CatalogRowValues = null,
                    OrgStructValues = null,
                    FileEntities = null
                })
                .ToList();
        }

        private static void MergePropertiesIntoScaffold(List<NodePropertyState> scaffold, List<NodePropertyState> existingProperties)
        {
            // DistinctBy keeps the first stored entry for each template id, so duplicate stored
            // entries do not make ToDictionary throw.
            var existingByTemplateId = existingProperties
                .DistinctBy(property => property.PropertyTemplateId)
                .ToDictionary(property => property.PropertyTemplateId);

            // Replaces scaffold slots in place, so the scaffold's length and order are kept.
            // Templates without a stored value keep their blank slot, and stored entries whose
            // template has no slot are dropped. Example: a scaffold of [10, 20] and stored entries
            // [20, 30] give [blank 10, stored 20].
            for (var i = 0; i < scaffold.Count; i++)
            {
                if (!existingByTemplateId.TryGetValue(scaffold[i].PropertyTemplateId, out var existing))
                {
                    continue;
                }

                scaffold[i] = existing;
            }
        }

        /// <summary>
        /// Collects the property templates of the notation elements whose Name is in nodeTypes,
        /// drawing on two queries.
        /// </summary>
        private async Task<List<PropertyTemplateInfo>> LoadAllPropertyTemplatesAsync(
            List<string> nodeTypes,
            CancellationToken ct)
        {
            // Visible templates, reached through the elements' node templates.
            var visibleTemplates = _psDatabaseContext.NotationElements
                .AsNoTracking()
                .Where(ne => nodeTypes.Contains(ne.Name))
                .SelectMany(ne => ne.NodeTemplates)
                .SelectMany(nt => nt.PropertyTemplates)
                .Where(pt => pt.Visible)
                .Select(pt => new PropertyTemplateInfo
                {
                    PropertyTemplateId = pt.Id,
                    Name = pt.Name,
                    DisplayName = pt.DisplayName,
                    TypeId = pt.TypeId,
                    Value = pt.Value,
                    PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                    IsRequired = pt.IsRequired,
                    IsMulti = pt.IsMulti,
                    IsInheritance = pt.IsInheritance
                });

            // Templates attached directly to the element that are hidden but marked as default, so
            // default properties are included even though they are not shown.
            var hiddenDefaultTemplates = _psDatabaseContext.NotationElements
                .AsNoTracking()
                .Where(ne => nodeTypes.Contains(ne.Name))
                .SelectMany(ne => ne.PropertyTemplates)
                .Where(pt => !pt.Visible && pt.DefaultProperty)
                .Select(pt => new PropertyTemplateInfo
                {
                    PropertyTemplateId = pt.Id,
                    Name = pt.Name,
                    DisplayName = pt.DisplayName,
                    TypeId = pt.TypeId,
                    Value = pt.Value,
                    PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                    IsRequired = pt.IsRequired,
                    IsMulti = pt.IsMulti,
                    IsInheritance = pt.IsInheritance
                });

            // Union merges both queries and drops rows whose projected fields are all equal. A
            // template reached through more than one node template therefore appears once.
            return await visibleTemplates
                .Union(hiddenDefaultTemplates)
                .Distinct()
                .ToListAsync(ct);
        }

        /// <summary>
        /// Значения свойств узла по списку шаблонов (drawer-режим).
        /// Поверх найденных значений накладываются значения объектно-привязного источника.
        /// </summary>
        public async Task<List<NodePropertyState>> GetNodePropertiesByTemplateIdsAsync(
            Guid mapId,
            Guid nodeId,
            Guid branchId,
            List<int> propertyTemplateIds,
            int? publishedVersionNumber = null,
            CancellationToken ct = default)
        {
            // A null or empty id list returns an empty list without touching the database.
            if (propertyTemplateIds == null || propertyTemplateIds.Count == 0)
            {
                return [];
            }

            var properties = await GetElementPropertiesCoreAsync<NodePropertyState>(
                mapId, nodeId, branchId,
                PropertyElementType.Node,
                propertyTemplateIds,
                publishedVersionNumber,
                ct);

            // Source values are applied after the stored values are loaded, so they win for the
            // same template.
            return await ApplyObjectSourceValuesAsync(
                mapId, nodeId, branchId, propertyTemplateIds, properties, ct);
        }

        private async Task<List<NodePropertyState>> ApplyObjectSourceValuesAsync(
            Guid mapId,
            Guid nodeId,
            Guid branchId,
            List<int> propertyTemplateIds,
            List<NodePropertyState> properties,
            CancellationToken ct)
        {
            // Requests instance data for this node only. If the node has no instance, the stored
            // list is returned unchanged, and it may be null.
            var instances = await _objectInstanceValueProvider.GetAsync(
                mapId,
                branchId,
                [nodeId],
                ct);

            if (!instances.TryGetValue(nodeId, out var instance))
            {
                return properties;
            }

            // From this point on, a null stored list becomes an empty list that receives the
            // source values.
            var resolvedProperties = properties ?? [];
            // Only source values for the requested templates are applied, so the drawer never gets
            // templates it did not ask for.
            foreach (var value in instance.SourceOwnedProperties.Where(
                         v => propertyTemplateIds.Contains(v.PropertyTemplateId)))
            {
                // The first entry with a matching template id is replaced by a copy carrying the
                // source Value, keeping its other fields such as PropertyId. Otherwise a new entry
                // with an empty PropertyId is appended. The stored list is changed in place.
                var index = resolvedProperties.FindIndex(
                    property => property.PropertyTemplateId == value.PropertyTemplateId);

                if (index >= 0)
                {
                    resolvedProperties[index] = resolvedProperties[index] with
                    {
                        Value = value.Value
                    };
                    continue;
                }

                resolvedProperties.Add(new NodePropertyState
                {
                    PropertyId = Guid.Empty,
                    PropertyTemplateId = value.PropertyTemplateId,
                    Value = value.Value
                });
            }

            return resolvedProperties;
        }

        public async Task<Dictionary<Guid, CanvasPropertyValueDto>> GetCanvasPropertyValuesAsync(
            Guid mapId,
            Guid branchId,
            IReadOnlyList<MapNodeDto> allNodes,
            IReadOnlyList<MapConnectorDto> allConnectors,
            int propertyTemplateId,
            CancellationToken ct = default)
        {
            var allNodeIds = allNodes.Select(n => n.Id).ToHashSet();

            // Stored effective values per node, used only by the fallback loop further down. At
            // most one row per node is expected, since a duplicate ElementId makes
            // ToDictionaryAsync throw.
            var propertyValues = await _psDatabaseContext.AnalyticEffectivePropertyValues
                .AsNoTracking()
                .Where(v => v.MapId == mapId
                         && v.BranchId == branchId
                         && allNodeIds.Contains(v.ElementId)
                         && v.ElementType == PropertyElementType.Node)
                .ToDictionaryAsync(v => v.ElementId,
                    v => v.Properties.OfType<NodePropertyState>().ToList(), ct);

            // 3. Загружаем шаблоны свойств по типам нод
            var nodeTypes = allNodes.Select(n => n.Type).Distinct().ToList();
            var templates = await LoadAllPropertyTemplatesAsync(nodeTypes, ct);

            var propTemplate = templates.FirstOrDefault(t => t.PropertyTemplateId == propertyTemplateId);
            // If none of the nodes' types carry the requested template, an empty dictionary is
            // returned before the resolver runs.
            if (propTemplate == null)
            {
                return new Dictionary<Guid, CanvasPropertyValueDto>();
            }

            // 5. Batch-резолвинг всех значений через resolver
            var inheritedValues = await _propertyInheritanceResolver.ResolveBatchForCalloutsAsync(
                allNodes, allConnectors, mapId, branchId,
                allNodeIds, [propTemplate], ct);

            // Object-source values are laid over the resolver output for all nodes in one call,
            // before any display value is chosen.
            inheritedValues = await ApplyObjectSourceBatchAsync(
                mapId, branchId, allNodeIds, inheritedValues, ct);

            // 6. Собираем результат
            var result = new Dictionary<Guid, CanvasPropertyValueDto>();

            // Takes the first property with the requested template for each node. Nodes with no
            // such property, or whose display value is null, are skipped, so the fallback below
            // can still fill them.
            foreach (var (nodeId, properties) in inheritedValues)
            {
                var prop = properties.FirstOrDefault(p => p.PropertyTemplateId == propertyTemplateId);
                if (prop == null) continue;

                var displayValue = GetCanvasDisplayValue(prop);
                if (displayValue == null) continue;

                result[nodeId] = new CanvasPropertyValueDto
                {
                    NodeId = nodeId,
                    PropertyTemplateId = propertyTemplateId,
                    Value = displayValue,
                    IsInherited = prop.IsInherited,
                    FileEntities = prop.FileEntities
                };
            }

            // 7. Fallback на собственные значения ноды
            foreach (var node in allNodes)
            {
                // Nodes already filled from resolved values are skipped. Empty stored properties
                // are also skipped, and stored values are always marked as not inherited. Example:
                // take nodes A, B and C, where the resolver gives A an inherited value, B has only
                // its own stored value and C has neither. A keeps IsInherited from the resolver, B
                // is added with IsInherited false, and C is left out of the dictionary.
                if (result.ContainsKey(node.Id))
                    continue;

                if (!propertyValues.TryGetValue(node.Id, out var nodeProps))
                    continue;

                var localProp = nodeProps.FirstOrDefault(p => p.PropertyTemplateId == propertyTemplateId);
                if (localProp == null || NodeTypeHelper.IsPropertyEmpty(localProp))
                    continue;

                var displayValue = GetCanvasDisplayValue(localProp);
                if (displayValue == null)
                    continue;

                result[node.Id] = new CanvasPropertyValueDto
                {
                    NodeId = node.Id,
                    PropertyTemplateId = propertyTemplateId,
                    Value = displayValue,
                    IsInherited = false,
                    FileEntities = localProp.FileEntities
                };
            }

            return result;
        }

        /// <summary>
        /// Возвращает отображаемые значения свойств для всех узлов и связей карты.
        /// Используется батч-вызовами карты, которые уже подняли диаграмму.
        /// </summary>
        public async Task<List<CanvasPropertyValueDto>> GetAllCanvasPropertyValuesAsync(
            Guid mapId,
            Guid branchId,
            IReadOnlyList<MapNodeDto> allNodes,
            IReadOnlyList<MapConnectorDto> allConnectors,
            CancellationToken ct = default)
        {
            // CollectNodeDisplayValuesAsync gathers the elements and their values, and it also
            // receives the connectors.
            var items = await CollectNodeDisplayValuesAsync(mapId, branchId, allNodes, allConnectors, ct);

            // Each collected item becomes one DTO. Its ElementId fills NodeId, and
            // JoinDisplayValues combines its values into one string.
            return items.Select(item => new CanvasPropertyValueDto
            {
                NodeId = item.ElementId,
                PropertyTemplateId = item.PropertyTemplateId,
                Value = JoinDisplayValues(item.Values),
                IsInherited = item.IsInherited,
                FileEntities = item.FileEntities
            })
            .ToList();
        }
    }
}
