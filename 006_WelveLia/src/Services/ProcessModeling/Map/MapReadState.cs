/*
 * Holds a read-only snapshot of one map: its id, branch, version, notation and level, the node and
 * connector DTOs, and a property list for each node, keyed by node id. The public constructor and
 * FromAggregate deep-copy those property lists through CopyProperty. FromOwnedProjection stores
 * the dictionary exactly as passed. Callers can reach the properties only through CopyProperties,
 * which builds a fresh copy on every call, so they can edit what they get without changing the
 * stored state.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Services.ProcessModeling.Map
{
    /// <summary>
    /// Immutable WelveLia-owned projection over QL map state used by read paths.
    /// </summary>
    public sealed class MapReadState
    {
        /// <summary>
        /// Lists here are never handed out directly; CopyProperties returns a copy instead.
        /// </summary>
        private readonly IReadOnlyDictionary<Guid, IReadOnlyList<NodePropertyState>> _properties;

        public MapReadState(
            Guid mapId,
            Guid branchId,
            long version,
            string notation,
            int level,
            IReadOnlyList<MapNodeDto> nodes,
            IReadOnlyList<MapConnectorDto> connectors,
            IReadOnlyDictionary<Guid, IReadOnlyList<NodePropertyState>> properties)
            : this(mapId, branchId, version, notation, level, nodes, connectors, properties, copyProperties: true)
        {
        }

        /// <summary>
        /// When copyProperties is false, the caller's dictionary is kept by reference. When it is
        /// true, a new dictionary is built from CopyProperty results. Nodes and connectors are
        /// stored without copying in both cases.
        /// </summary>
        private MapReadState(
            Guid mapId,
            Guid branchId,
            long version,
            string notation,
            int level,
            IReadOnlyList<MapNodeDto> nodes,
            IReadOnlyList<MapConnectorDto> connectors,
            IReadOnlyDictionary<Guid, IReadOnlyList<NodePropertyState>> properties,
            bool copyProperties)
        {
            MapId = mapId;
            BranchId = branchId;
            Version = version;
            Notation = notation;
            Level = level;
            Nodes = nodes;
            Connectors = connectors;
            // Copying here means that if a caller later changes a CatalogPropertyDto it passed in,
            // this snapshot does not see the change.
            _properties = copyProperties
                ? properties.ToDictionary(
                    entry => entry.Key,
                    entry => (IReadOnlyList<NodePropertyState>)entry.Value.Select(CopyProperty).ToArray())
                : properties;
        }

        /// <summary>
        /// Skips the copy, so any later change to the passed dictionary or its lists shows through
        /// this state.
        /// </summary>
        internal static MapReadState FromOwnedProjection(
            Guid mapId,
            Guid branchId,
            long version,
            string notation,
            int level,
            IReadOnlyList<MapNodeDto> nodes,
            IReadOnlyList<MapConnectorDto> connectors,
            IReadOnlyDictionary<Guid, IReadOnlyList<NodePropertyState>> properties)
            => new(
                mapId,
                branchId,
                version,
                notation,
                level,
                nodes,
                connectors,
                properties,
                copyProperties: false);

        /// <summary>
        /// Goes through the public constructor, so the property lists are copied. A node with null
        /// Properties becomes an empty list. ToDictionary throws if two nodes share a NodeId.
        /// </summary>
        public static MapReadState FromAggregate(MapAggregate aggregate) =>
            new(
                aggregate.Id,
                aggregate.CurrentBranchId,
                aggregate.Version,
                aggregate.Notation,
                (int)aggregate.Level,
                aggregate.Nodes.Select(MapNodeDto.FromDomain).ToArray(),
                aggregate.Connectors.Select(MapConnectorDto.FromDomain).ToArray(),
                aggregate.Nodes.ToDictionary(
                    node => node.NodeId,
                    node => (IReadOnlyList<NodePropertyState>)(node.Properties ?? new List<NodePropertyState>())));

        public Guid MapId { get; }

        public Guid BranchId { get; }

        public long Version { get; }

        public string Notation { get; }

        public int Level { get; }

        public IReadOnlyList<MapNodeDto> Nodes { get; }

        public IReadOnlyList<MapConnectorDto> Connectors { get; }

        public List<NodePropertyState> CopyProperties(Guid nodeId)
        {
            // An unknown node id gives an empty list rather than an error.
            if (!_properties.TryGetValue(nodeId, out var properties))
            {
                return new List<NodePropertyState>();
            }

            return properties.Select(CopyProperty).ToList();
        }

        /// <summary>
        /// Return an isolated mutable copy so callers cannot write through shared request-cached state.
        /// </summary>
        private static NodePropertyState CopyProperty(NodePropertyState property)
        {
            // The with expression copies members shallowly, so only the three collections are
            // rebuilt and every other member keeps its reference. Null collections stay null, and
            // null catalog entries stay null inside the copied list.
            return property with
            {
                CatalogRowValues = property.CatalogRowValues?.Select(value => value is null
                    ? null
                    : new CatalogPropertyDto
                    {
                        DataSetId = value.DataSetId,
                        RowId = value.RowId,
                        MainFieldValue = value.MainFieldValue,
                        AdditionFieldValue = value.AdditionFieldValue
                    }).ToList(),
                OrgStructValues = property.OrgStructValues?.Select(CopyOrgValue).ToList(),
                FileEntities = property.FileEntities?.Select(value => new FileEntityViewModel
                {
                    Id = value.Id,
                    Name = value.Name,
                    Extension = value.Extension,
                    Alias = value.Alias
                }).ToList()
            };
        }

        private static OrgStructurePropertyDto CopyOrgValue(OrgStructurePropertyDto value)
        {
            // The with expression copies only references, so the collections below still point at
            // the source until they are replaced.
            var copy = value with { };
            if (value.AdditionalValue is not null)
            {
                // For example, an AdditionalValue of three items becomes a new three-item array
                // that is separate from the source.
                copy = copy with { AdditionalValue = value.AdditionalValue.ToArray() };
            }

            if (value.SelectedEntity is not null)
            {
                copy = copy with { SelectedEntity = value.SelectedEntity.ToList() };
            }

            return copy;
        }
    }
}
