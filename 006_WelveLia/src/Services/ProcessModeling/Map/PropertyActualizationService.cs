/*
 * Applies a batch of nullify and update actions to the attribute values of nodes in a map
 * aggregate. The actions are first grouped per (node, property) pair and sorted by list index from
 * high to low. Each group then edits working copies of that property's catalog, org-structure and
 * file lists, and the copies are written back through the map's UpdatePropertyValue only when at
 * least one action reports a change. Dispatch runs from ApplyAction to ApplyNullify or ApplyUpdate
 * and then to an index helper, and each step returns whether it changed anything. The returned
 * count is the number of properties written back, not the number of actions.
 */
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.ProcessModeling.Map
{
    /// <summary>
    /// Сервис применения актуализации атрибутов.
    /// </summary>
    public sealed class PropertyActualizationService : IPropertyActualizationService
    {
        /// <summary>
        /// Receives per-property warnings and errors, debug lines for applied changes, and the
        /// final summary.
        /// </summary>
        private readonly ILogger<PropertyActualizationService> _logger;

        public PropertyActualizationService(ILogger<PropertyActualizationService> logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public Task<int> ApplyActualizationAsync(
            MapAggregate map,
            PropertyActualizationData actualizationData,
            CancellationToken cancellationToken = default)
        {
            // With no actions at all, the method returns a completed task holding 0 without
            // touching the map or writing the summary log.
            if (actualizationData.NullifyActions.Count == 0 && actualizationData.UpdateActions.Count == 0)
            {
                return Task.FromResult(0);
            }

            // Группируем действия по атрибутам
            var actionsByProperty = GroupActionsByProperty(actualizationData);

            int totalUpdated = 0;

            // Each (node, property) group is handled on its own, so a missing node, a missing
            // property or an exception skips only that group.
            foreach (var ((nodeId, propertyId), actions) in actionsByProperty)
            {
                // Cancellation is checked outside the try block, so the OperationCanceledException
                // reaches the caller instead of being logged as a per-property failure. Groups
                // already written back stay applied.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Находим узел
                    var node = map.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
                    // Only the first node with a matching id is used.
                    if (node == null)
                    {
                        _logger.LogWarning("Node {NodeId} not found for property actualization", nodeId);
                        continue;
                    }

                    // Находим атрибут
                    var property = node.Properties?.FirstOrDefault(p => p.PropertyId == propertyId);
                    if (property == null)
                    {
                        _logger.LogWarning("Property {PropertyId} not found on node {NodeId}", propertyId, nodeId);
                        continue;
                    }

                    // Получаем текущие значения
                    var currentCatalogValues = property.CatalogRowValues?.ToList() ?? [];
                    var currentOrgStructValues = property.OrgStructValues?.ToList() ?? [];
                    var currentFileEntityValues = property.FileEntities?.ToList() ?? [];
                    var currentValue = property.Value ?? string.Empty;

                    // Применяем действия от большего IndexInList к меньшему
                    bool hasChanges = false;
                    foreach (var action in actions)
                    {
                        // The non-short-circuit |= runs every action even after one has changed
                        // something. An action whose index is out of range just contributes false.
                        hasChanges |= ApplyAction(action, currentCatalogValues, currentOrgStructValues, currentFileEntityValues, ref currentValue);
                    }

                    // When no action changed anything, the map is left untouched and the property
                    // is not counted.
                    if (hasChanges)
                    {
                        // Обновляем атрибут через доменный метод
                        map.UpdatePropertyValue(
                            nodeId,
                            propertyId,
                            currentValue,
                            additionalValue: null,
                            catalogRowValues: currentCatalogValues,
                            orgStructValues: currentOrgStructValues,
                            fileEntities: currentFileEntityValues);

                        // This counts properties, so three actions on one property add 1.
                        totalUpdated++;
                        _logger.LogDebug(
                            "Applied actualization for property {PropertyId} on node {NodeId}",
                            propertyId,
                            nodeId);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged and the group is skipped, such as the
                    // ArgumentOutOfRangeException from a negative IndexInList, which passes the "<
                    // Count" checks and reaches a list indexer. When the failure happens before
                    // UpdatePropertyValue, the working copies are dropped and the property keeps
                    // its previous values.
                    _logger.LogError(
                        ex,
                        "Failed to apply actualization for property {PropertyId} on node {NodeId}",
                        propertyId,
                        nodeId);
                }
            }

            _logger.LogInformation(
                "Property actualization completed: {ChangesApplied} properties updated",
                totalUpdated);

            // All work is synchronous, so the returned task is already completed.
            return Task.FromResult(totalUpdated);
        }

        /// <summary>
        /// Группирует действия по атрибутам.
        /// </summary>
        private static Dictionary<(Guid NodeId, Guid PropertyId), List<IPropertyAction>> GroupActionsByProperty(
            PropertyActualizationData data)
        {
            // The tuple key gathers nullify and update actions for the same node and property into
            // one list, nullify actions first, until the sort below reorders them.
            var result = new Dictionary<(Guid, Guid), List<IPropertyAction>>();

            // Обрабатываем действия обнуления
            foreach (var action in data.NullifyActions)
            {
                var key = (action.NodeId, action.PropertyId);
                if (!result.TryGetValue(key, out var actions))
                {
                    actions = [];
                    result[key] = actions;
                }
                // The wrapper gives both DTO kinds a shared IndexInList so that they can sit in
                // one sortable list.
                actions.Add(new NullifyAction(action));
            }

            // Обрабатываем действия обновления
            foreach (var action in data.UpdateActions)
            {
                var key = (action.NodeId, action.PropertyId);
                if (!result.TryGetValue(key, out var actions))
                {
                    actions = [];
                    result[key] = actions;
                }
                actions.Add(new UpdateAction(action));
            }

            // Сортируем по IndexInList от большего к меньшему для корректного применения
            foreach (var actions in result.Values)
            {
                // The sort is descending, so removals made by RemoveAtIndex do not shift the
                // positions of actions still pending. For example, with indices 1 and 3 on four
                // org-structure items, 3 is removed first and 1 stays valid, whereas removing 1
                // first would push the old item 3 to position 2 and leave index 3 out of range. A
                // null index sorts as -1 and so comes last, yet it is applied at position 0.
                // List.Sort is unstable, so the order between a nullify and an update on the same
                // index is not fixed.
                actions.Sort((a, b) => (b.IndexInList ?? -1).CompareTo(a.IndexInList ?? -1));
            }

            return result;
        }

        /// <summary>
        /// Применяет действие к списку значений.
        /// </summary>
        private bool ApplyAction(
            IPropertyAction action,
            List<CatalogPropertyDto> catalogValues,
            List<OrgStructurePropertyDto> orgStructValues,
            List<FileEntityViewModel> fileEntities,
            ref string propertyValue)
        {
            // Any other IPropertyAction implementation counts as no change.
            return action switch
            {
                NullifyAction nullifyAction => ApplyNullify(nullifyAction.Data, catalogValues, orgStructValues, fileEntities, ref propertyValue),
                UpdateAction updateAction => ApplyUpdate(updateAction.Data, catalogValues, orgStructValues, fileEntities),
                _ => false
            };
        }

        /// <summary>
        /// Применяет действие обнуления.
        /// </summary>
        private bool ApplyNullify(
            PropertyNullifyAction action,
            List<CatalogPropertyDto> catalogValues,
            List<OrgStructurePropertyDto> orgStructValues,
            List<FileEntityViewModel> fileEntities,
            ref string propertyValue)
        {
            // A missing index means the first element, index 0.
            var indexInList = action.IndexInList ?? 0;

            switch (action.FieldType)
            {
                case PropertyFieldType.Catalog:
                    if (indexInList < catalogValues.Count)
                    {
                        // Catalog entries are set to null in place, which keeps the positions of
                        // later entries. The null slot is passed to UpdatePropertyValue with the
                        // rest of the list.
                        return NullifyAtIndex(catalogValues!, indexInList);
                    }
                    break;

                case PropertyFieldType.OrgStruct:
                    if (indexInList < orgStructValues.Count)
                    {
                        // Org-structure and file entries are removed, so later items move down by
                        // one. This is why the actions are sorted from high to low index.
                        return RemoveAtIndex(orgStructValues!, indexInList);
                    }
                    break;

                case PropertyFieldType.File:
                    if (indexInList < fileEntities.Count)
                    {
                        return RemoveAtIndex(fileEntities!, indexInList);
                    }
                    break;

                // A Template field ignores the index and empties all three lists and the value. It
                // always reports a change, even when everything was already empty.
                case PropertyFieldType.Template:
                    catalogValues.Clear();
                    orgStructValues.Clear();
                    fileEntities.Clear();
                    propertyValue = string.Empty;
                    return true;
            }

            // An index at or past the end of the list, or an unhandled field type, yields no
            // change.
            return false;
        }

        /// <summary>
        /// Применяет действие обновления.
        /// </summary>
        private bool ApplyUpdate(
            PropertyUpdateAction action,
            List<CatalogPropertyDto> catalogValues,
            List<OrgStructurePropertyDto> orgStructValues,
            List<FileEntityViewModel> fileEntities)
        {
            // As with nullify, a missing index targets position 0.
            var indexInList = action.IndexInList ?? 0;

            switch (action.FieldType)
            {
                case PropertyFieldType.Catalog:
                    // An update with no new value for the field's type is ignored and reports
                    // false.
                    if (action.NewCatalogValue != null && indexInList < catalogValues.Count)
                    {
                        return UpdateAtIndex(catalogValues!, indexInList, action.NewCatalogValue);
                    }
                    break;

                case PropertyFieldType.OrgStruct:
                    if (action.NewOrgStructValue != null && indexInList < orgStructValues.Count)
                    {
                        return UpdateAtIndex(orgStructValues!, indexInList, action.NewOrgStructValue);
                    }
                    break;

                case PropertyFieldType.File:
                    if (action.NewFileValue != null && indexInList < fileEntities.Count)
                    {
                        return UpdateAtIndex(fileEntities!, indexInList, action.NewFileValue);
                    }
                    break;
            }

            // A Template field has no update case, so an update on it reports no change.
            return false;
        }

        /// <summary>
        /// Each helper checks the index again and returns true only when the list was actually
        /// modified.
        /// </summary>
        private static bool NullifyAtIndex<T>(List<T> list, int index) where T : class
        {
            if (index >= list.Count) return false;
            list[index] = default!;
            return true;
        }

        private static bool RemoveAtIndex<T>(List<T> list, int index)
        {
            if (index >= list.Count) return false;
            list.RemoveAt(index);
            return true;
        }

        private static bool UpdateAtIndex<T>(List<T> list, int index, T value) where T : class
        {
            if (index >= list.Count) return false;
            list[index] = value;
            return true;
        }

        /// <summary>
        /// Внутренний интерфейс для обработки действий.
        /// </summary>
        private interface IPropertyAction
        {
            /// <summary>
            /// This is the sort key for GroupActionsByProperty. It is null when the wrapped action
            /// carries no index.
            /// </summary>
            int? IndexInList { get; }
        }

        private sealed record NullifyAction(PropertyNullifyAction Data) : IPropertyAction
        {
            public int? IndexInList => Data.IndexInList;
        }

        private sealed record UpdateAction(PropertyUpdateAction Data) : IPropertyAction
        {
            public int? IndexInList => Data.IndexInList;
        }
    }
}
