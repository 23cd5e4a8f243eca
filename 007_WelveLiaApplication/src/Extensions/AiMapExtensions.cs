/*
 * Copies AI map and tree DTOs so that nodes and tree items get fresh Guids, and orders tree items
 * for output. The tree clone first gives each item a new id. It then rebuilds each item and passes
 * one shared old-to-new dictionary into each map clone, so a given old id gets the same new id
 * everywhere in one tree. Two sort helpers order items either depth-first by parent links or
 * flatly by the stored Level.
 */
using WelveLia.Application.DTOs.Gpt.Map;

namespace WelveLia.Application.Extensions;

public static class AiMapExtensions
{
    /// <summary>
    /// The caller's guidMapping is read and extended: an unmapped node id gets a new Guid added,
    /// and an id that is already mapped reuses its earlier value.
    /// </summary>
    public static AiMapDto DeepCloneWithNewGuids(this AiMapDto source, Dictionary<Guid, Guid> guidMapping)
    {
        if (source == null)
        {
            return null;
        }

        var nodes = source.Nodes
            ?.Select(node =>
            {
                if (!guidMapping.ContainsKey(node.Id))
                {
                    var newId = Guid.NewGuid();
                    guidMapping[node.Id] = newId;
                }

                return new AiMapDto.AiNodeDto
                {
                    Id = guidMapping[node.Id],
                    Text = node.Text,
                    Type = node.Type,
                    X = node.X,
                    Y = node.Y
                };
            })
            .ToArray() ?? Array.Empty<AiMapDto.AiNodeDto>();
        
        // Nodes are materialized with ToArray first, so every node id is mapped before connector
        // ends are looked up; an end that is not in the mapping throws KeyNotFoundException.
        var connectors = source.Connectors?.Select(connector =>
            {
                return new AiMapDto.AiConnectorDto
                {
                    FromNodeId = guidMapping[connector.FromNodeId],
                    ToNodeId = guidMapping[connector.ToNodeId],
                    Text = connector.Text
                };
            })
            .ToArray() ?? Array.Empty<AiMapDto.AiConnectorDto>();
        
        return new AiMapDto
        {
            Name = source.Name,
            Description = source.Description,
            Nodes = nodes,
            Connectors = connectors,
            Notation = source.Notation,
        };
    }
    
    public static AiTreeDto DeepCloneWithNewGuids(this AiTreeDto source)
    {
        if (source == null)
        {
            return null;
        }

        var guidMapping = new Dictionary<Guid, Guid>();

        if (source.Items != null)
        {
            foreach (var treeItem in source.Items)
            {
                // With duplicate item ids, TryAdd keeps the first new Guid, so those items share
                // one new id.
                guidMapping.TryAdd(treeItem.Id, Guid.NewGuid());
            }
        }

        var items = source.Items
                        ?.Select(item =>
                        {
                            // A ParentId that is not in the mapping keeps its old value rather
                            // than failing.
                            return new AiTreeDto.Item
                            {
                                Id = guidMapping[item.Id],
                                Name = item.Name,
                                Description = item.Description,
                                ParentId = item.ParentId is null ? null : guidMapping.GetValueOrDefault(item.ParentId.Value, item.ParentId.Value),
                                Level = item.Level,
                                Status = item.Status,
                                Map = item.Map?.DeepCloneWithNewGuids(guidMapping)
                            };
                        })
                        .ToArray()
                    ?? Array.Empty<AiTreeDto.Item>();
        
        return new AiTreeDto
        {
            SpaceName = source.SpaceName,
            Items = items
        };
    }

    public static AiTreeDto.Item[] SortByTreeLevels(this AiTreeDto.Item[] items)
    {
        if (items == null || items.Length == 0)
        {
            return items;
        }

        // ToDictionary throws if two items share an Id; roots are items with no parent or whose
        // parent is not in the array.
        var itemsById = items.ToDictionary(item => item.Id);
        var rootItems = items.Where(item =>
            item.ParentId is null ||
            !itemsById.ContainsKey(item.ParentId.Value)).ToList();

        var result = new List<AiTreeDto.Item>();
        
        foreach (var rootItem in rootItems.OrderBy(item => item.Name))
        {
            AddItemWithChildren(rootItem, 0);
        }

        return result.ToArray();

        // Adds the item and then its children, sorted by Name, in pre-order: root A with children
        // C and B yields A, B, C. Each call scans the whole array for children.
        void AddItemWithChildren(AiTreeDto.Item parentItem, int currentLevel)
        {
            result.Add(parentItem);
            foreach (var childItem in items
                         .Where(item => item.ParentId != null && item.ParentId.Value == parentItem.Id)
                         .OrderBy(item => item.Name).ToList())
            {
                AddItemWithChildren(childItem, currentLevel + 1);
            }
        }
    }
    
    public static AiTreeDto.Item[] SortByLevels(this AiTreeDto.Item[] items)
    {
        if (items == null || items.Length == 0)
        {
            return items;
        }

        // Ignores parent links entirely; items with equal Level are ordered by Name.
        return items
            .OrderBy(item => item.Level)
            .ThenBy(item => item.Name)
            .ToArray();
    }
}
