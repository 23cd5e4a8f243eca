/*
 * Reads an organizational structure's data sets as an ordered hierarchy and as a graph of
 * relationships. The hierarchy helpers order data sets by DisplayOrder and leave out additional
 * tables and business role tables, which gives the root and the next and previous levels.
 * FindShortestPathWithDetails does a breadth-first search that follows both child and parent
 * relationships, skipping those of type Relation, and returns the edges from start to target.
 * ResolveAdditionalFkFieldForMain takes such a path and walks it backwards from the last edge to
 * find which field of the first edge corresponds to that edge's first child field.
 */
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Application.Extensions.OrgStructure
{
    using DataSet = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSet;

    public static class OrgStructureExtensions
    {
        public static List<DataSet> GetVisibleDataSets(this OrganizationalStructure orgStructure)
        {
            // A null DataSets collection is treated as empty, so callers always get a list. Every
            // call returns a new list.
            var dataSets = orgStructure.DataSets ?? [];

            // Business role tables are hidden only when business roles are disabled on the
            // structure.
            if (!orgStructure.IsBusinessRolesEnabled)
                return [.. dataSets.Where(dataSet => !dataSet.IsBusinessRoleRelatedTable)];

            return [.. dataSets];
        }

        public static DataSet GetRootDataset(this OrganizationalStructure orgStructure)
        {
            if (orgStructure.DataSets == null || orgStructure.DataSets.Count == 0)
                return null;


            // The root is the main data set with the lowest DisplayOrder. MinBy returns null when
            // the filter leaves nothing, and ties keep the first one in collection order.
            return orgStructure.DataSets
                .Where(v => !v.IsAdditionalTable)
                .Where(v => !v.IsBusinessRoleRelatedTable)
                .MinBy(v => v.DisplayOrder);
        }

        public static DataSet GetNextHierarchicalDataSet(
            this OrganizationalStructure orgStructure,
            DataSet currentDataSet)
        {
            // Comparison is strictly greater, so a data set with the same DisplayOrder as the
            // current one is never returned as the next level. The result is null past the last
            // level.
            return orgStructure.DataSets
                .OrderBy(v => v.DisplayOrder)
                .FirstOrDefault(v => v.DisplayOrder > currentDataSet.DisplayOrder && !v.IsAdditionalTable && !v.IsBusinessRoleRelatedTable);
        }

        public static DataSet GetPreviousHierarchicalDataSet(
            this OrganizationalStructure orgStructure,
            DataSet currentDataSet)
        {
            // This mirrors the next-level lookup with a strict less-than comparison, and returns
            // null above the root.
            return orgStructure.DataSets
                .OrderByDescending(v => v.DisplayOrder)
                .FirstOrDefault(v => v.DisplayOrder < currentDataSet.DisplayOrder && !v.IsAdditionalTable && !v.IsBusinessRoleRelatedTable);
        }

        public static DataSet[] GetOrderedMainDataSets(this OrganizationalStructure orgStructure)
        {
            // Uses the same filter as the root and next or previous lookups, so index 0 here
            // matches GetRootDataset when DisplayOrder values are distinct.
            return [.. orgStructure.DataSets
                .OrderBy(v => v.DisplayOrder)
                .Where(v => !v.IsAdditionalTable && !v.IsBusinessRoleRelatedTable)];
        }

        public static List<OrganizationalStructureGraphDto> FindShortestPathWithDetails(
            this OrganizationalStructure orgStructure,
            Guid startId,
            Guid targetId)
        {
            // Maps each reached data set id to the id it was reached from and the edge taken.
            // Because of breadth-first order, the first time an id is reached it is along a path
            // with the fewest edges.
            var visited = new Dictionary<Guid, (Guid? Parent, OrganizationalStructureGraphDto? Step)>();
            var visitedGuids = new HashSet<Guid>();
            var queue = new Queue<Guid>();

            queue.Enqueue(startId);
            visitedGuids.Add(startId);
            // The start has no predecessor and no edge, which ends the walk back in
            // ReconstructPathWithDetails. When start equals target, the result is an empty list,
            // the same as when no path exists.
            visited[startId] = (null, null);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                if (current == targetId)
                {
                    return ReconstructPathWithDetails(visited, targetId);
                }

                // Ids that have no data set in the structure are reached but not expanded.
                var node = orgStructure.DataSets.FirstOrDefault(ds => ds.Id == current);
                if (node == null) continue;

                foreach (var rel in node.ChildRelationships)
                {
                    if (rel.RelationshipType == ModelRelationshipType.Relation)
                        continue;

                    var child = rel.ChildDataSetId;
                    // HashSet.Add returns false for an id already seen, so each data set is queued
                    // and recorded once.
                    if (visitedGuids.Add(child))
                    {
                        queue.Enqueue(child);
                        visited[child] = (current, new OrganizationalStructureGraphDto(Direction.Child, rel));
                    }

                }

                foreach (var rel in node.ParentRelationships)
                {
                    if (rel.RelationshipType == ModelRelationshipType.Relation)
                        continue;

                    var parent = rel.ParentDataSetId;
                    if (visitedGuids.Add(parent))
                    {
                        queue.Enqueue(parent);
                        visited[parent] = (current, new OrganizationalStructureGraphDto(Direction.Parent, rel));
                    }
                }
            }

            return []; // no path
        }

        private static List<OrganizationalStructureGraphDto> ReconstructPathWithDetails(
            Dictionary<Guid, (Guid? Parent, OrganizationalStructureGraphDto? Step)> predecessors,
            Guid targetId)
        {
            var path = new List<OrganizationalStructureGraphDto>();

            // Follows the predecessors from the target back to the start. For A -child-> B
            // -child-> C, the walk from C collects BC and then AB, and the list is reversed to AB,
            // BC.
            for (Guid? at = targetId; at != null; at = predecessors[at.Value].Parent)
            {
                var stepData = predecessors[at.Value].Step;
                if (stepData != null)
                {
                    path.Add(stepData);
                }
            }

            path.Reverse();
            return path;
        }

        /// <summary>
        /// The result is the field of the first edge's child side that the first child field of the
        /// last edge goes back to. It is null for an empty path, a last edge with no child fields,
        /// or a chain that breaks at any edge.
        /// </summary>
        public static DataSetField? ResolveAdditionalFkFieldForMain(this List<OrganizationalStructureGraphDto> orgStructPath)
        {
            if (orgStructPath.Count == 0)
                return null;

            var lastEdge = orgStructPath[^1].Relationship;
            var currentField = lastEdge.ChildFields.FirstOrDefault();

            if (currentField == null)
                return null;

            for (int i = orgStructPath.Count - 2; i >= 0; i--)
            {
                var prevRel = orgStructPath[i].Relationship;

                int index = -1;
                // Finds the position of the current field among the earlier edge's parent fields,
                // so the child field at the same position can be taken.
                for (int j = 0; j < prevRel.ParentFields.Count; j++)
                {
                    if (prevRel.ParentFields[j].Id == currentField.Id)
                    {
                        index = j;
                        break;
                    }
                }

                // The chain breaks when the field is not a parent field of the earlier edge, or
                // when that edge has fewer child fields than the position found.
                if (index < 0 || index >= prevRel.ChildFields.Count)
                    return null;

                var matchedParent = prevRel.ParentFields[index];

                // A child field with the same name as the matched parent is preferred. Only
                // without one is the child at the same position used: with parent fields [x, f]
                // and current f, index 1 is matched.
                currentField =
                    prevRel.ChildFields.FirstOrDefault(childField => childField.Name == matchedParent.Name)
                    ?? prevRel.ChildFields[index];
            }

            return currentField;
        }
    }
}
