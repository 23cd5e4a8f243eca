/*
 * Turns flat rows of dataset records into a nested tree of display nodes for an organizational
 * structure view. The node passed to BuildTree must already carry its Data, child flags and
 * Parent. BuildTree then recursively attaches two kinds of children. Self-reference children are
 * rows of the same dataset whose foreign key points at the node's primary key. Other children come
 * from another dataset, chosen by the structure's template. Child rows come from the per-dataset
 * result sets in the expand array. Each node's selection flag is looked up in the expand helper by
 * dataset id and key value.
 */
using System.Collections;
using System.Linq.Expressions;
using Newtonsoft.Json;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.OrgStruct;

/// <summary>
/// One node of the tree. Id holds the dataset's id, not the row's key, so every node built from the
/// same dataset shares it.
/// </summary>
public class DataSetTreeItemDto
{
    public required Guid Id { get; set; }
    public required string DataSetName { get; set; }
    public required List<DataSetFieldDto> Fields { get; set; }
    public required Dictionary<string, string> Data { get; set; }
    /// <summary>
    /// Both child collections default to empty, so a node that BuildTree never expands still
    /// serializes with empty lists instead of nulls.
    /// </summary>
    public IEnumerable<DataSetTreeItemDto> Children { get; set; } = [];
    public IEnumerable<DataSetTreeItemDto> ChildrenSelfReference { get; set; } = [];
    /// <summary>
    /// Copied from the row's HasChildren column. BuildTree looks for cross-dataset children only
    /// when this is true.
    /// </summary>
    public required bool HaveChildren { get; set; }
    public required bool HaveSelfReferenceChildren { get; set; }
    /// <summary>
    /// Set by BuildTree to true only when at least one child was actually attached, which can be
    /// false even when HaveChildren is true.
    /// </summary>
    public bool IsChildExpanded { get; set; }
    public bool IsChildWithSelfReferenceExpanded { get; set; }
    public bool IsSelected { get; set; }
    /// <summary>
    /// Excluded from JSON because each child points back at the node that lists it, so serializing
    /// Parent would loop back up the tree.
    /// </summary>
    [JsonIgnore] public DataSetTreeItemDto? Parent { get; set; }

    /// <summary>
    /// Fills in the node's children in place and recurses into each child. The node's Data must
    /// contain the primary key column, and the dataset must have a field marked as primary key, or
    /// First and the indexer throw.
    /// </summary>
    public static void BuildTree(DataSetTreeItemDto dataSetTreeItemDto,
        Dictionary<string, object?>[] data,
        DataSet dataSet, ExpandTreeToDepthDto[] expandTreeToDepthDto,
        OrganizationalStructure organizationalStructure,
        ExpandTreeHelper expandTreeHelper, HashSet<string> excludeKeys)
    {
        var primaryKeyField = dataSet.Fields.First(v => v.IsPrimaryKey);
        // The foreign key is optional here: without one, the node gets no self-reference children.
        var foreignKeyField = dataSet.Fields.FirstOrDefault(v => v.IsForeignKey);

        var id = dataSetTreeItemDto.Data[primaryKeyField.BuildField()];
        // Matching compares strings. For example, a row whose foreign key value is 42 becomes a
        // child of the node whose key string is "42".
        var nextDataSetTreeItemDto = dataSetTreeItemDto.HaveSelfReferenceChildren && foreignKeyField != null
            ? data.Where(v =>
                v.TryGetValue(foreignKeyField!.BuildField(), out var val) && val != null && val.ToString() == id).ToList()
            : new List<Dictionary<string, object?>>();
        // Select is lazy. The child nodes and their recursive subtrees are built only when ToList
        // runs below.
        var nextDataSetTreeItemsDto = nextDataSetTreeItemDto.Select(v =>
        {
            var selfRefId = v[primaryKeyField.BuildField()];
            var selfReferenceChild = new DataSetTreeItemDto
            {
                Id = dataSet.Id,
                DataSetName = dataSet.Name,
                Fields = dataSet.Fields
                    .OrderBy(f => f.DisplayOrder)
                    .Select(field => field.SanitizeDataSetField(dataSet.Name)).ToList(),
                Data = v.Where(d => !excludeKeys.Contains(d.Key))
                    .ToDictionary(d => d.Key, d => d.Value?.ToString()),
                HaveChildren = v.TryGetValue("HasChildren", out var haveChildren) &&
                               Convert.ToBoolean(Convert.ToInt32(haveChildren)),
                HaveSelfReferenceChildren = v.TryGetValue("HasSelfReferenceChildren", out var haveSelfReferenceChildren) &&
                                            Convert.ToBoolean(Convert.ToInt32(haveSelfReferenceChildren)),
                IsSelected = expandTreeHelper.Keys[dataSet.Id]
                    .FirstOrDefault(d => d.Value == selfRefId.ToString())?.Expanded ?? false,
                Parent = dataSetTreeItemDto
            };
            // The same rows are passed on, so deeper self-reference levels search the same dataset
            // again.
            BuildTree(selfReferenceChild, data, dataSet, expandTreeToDepthDto, organizationalStructure,
                expandTreeHelper, excludeKeys);
            return selfReferenceChild;
        });


        dataSetTreeItemDto.ChildrenSelfReference = nextDataSetTreeItemsDto.ToList();
        dataSetTreeItemDto.IsChildWithSelfReferenceExpanded = dataSetTreeItemDto.ChildrenSelfReference.Any();

        // The Structure and Function branches below compare the template to different values, so
        // at most one of them runs for a node.
        if (dataSetTreeItemDto.HaveChildren)
        {
            if (organizationalStructure.OrgStructureTemplate == OrgStructureTemplate.Structure)
            {
                // Relationships pointing back to the same dataset are skipped, because the
                // self-reference pass above already covers them.
                var relatedDataSets = dataSet.ChildRelationships
                    .Where(v => v.ChildDataSetId != dataSet.Id)
                    .Select(v => v.ChildDataSet)
                    .ToArray();

                var childrenList = new List<DataSetTreeItemDto>();

                foreach (var nestedChildDataSet in relatedDataSets)
                {
                    var expandTreeToDepthDtoFirst = expandTreeToDepthDto
                        .FirstOrDefault(v => v.DataSet.Id == nestedChildDataSet.Id);
                    // A child dataset with no preloaded result set in the expand array contributes
                    // no children.
                    if (expandTreeToDepthDtoFirst is null)
                        continue;
                    // Here a foreign key is required on the child dataset, unlike the optional one
                    // on the current dataset.
                    var childForeignKey = nestedChildDataSet.Fields.First(v => v.IsForeignKey);
                    var nestedPrimaryKey = nestedChildDataSet.Fields.First(v => v.IsPrimaryKey);


                    var childrenNested = expandTreeToDepthDtoFirst.Data
                        .Where(v => v.TryGetValue(childForeignKey.BuildField(), out var val) && val != null &&
                                    val.ToString() == id)
                        .Select(v =>
                        {
                            var nestedId = v[nestedPrimaryKey.BuildField()];
                            var nestedChild = new DataSetTreeItemDto
                            {
                                Id = nestedChildDataSet.Id,
                                DataSetName = nestedChildDataSet.Name,
                                Fields = nestedChildDataSet.Fields.OrderBy(f => f.DisplayOrder)
                                    .Select(field => field.SanitizeDataSetField(nestedChildDataSet.Name)).ToList(),
                                Data = v.Where(d => !excludeKeys.Contains(d.Key))
                                    .ToDictionary(d => d.Key, d => d.Value?.ToString()),
                                HaveChildren = v.TryGetValue("HasChildren", out var haveChildren) &&
                                               Convert.ToBoolean(Convert.ToInt32(haveChildren)),
                                HaveSelfReferenceChildren = v.TryGetValue("HasSelfReferenceChildren", out var haveSelfReferenceChildren) &&
                                                            Convert.ToBoolean(Convert.ToInt32(haveSelfReferenceChildren)),
                                IsSelected = expandTreeHelper.Keys[nestedChildDataSet.Id]
                                    .FirstOrDefault(d => d.Value == nestedId.ToString())?.Expanded ?? false,
                                Parent = dataSetTreeItemDto
                            };
                            // The recursion receives the child dataset's own rows as an array, so
                            // its self-reference search stays within that dataset.
                            BuildTree(nestedChild, [.. expandTreeToDepthDtoFirst.Data], nestedChildDataSet, expandTreeToDepthDto,
                                organizationalStructure, expandTreeHelper, excludeKeys);
                            return nestedChild;
                        });

                    // AddRange enumerates the lazy query, which builds each nested child and its
                    // subtree.
                    childrenList.AddRange(childrenNested);
                }

                dataSetTreeItemDto.Children = childrenList;
                dataSetTreeItemDto.IsChildExpanded = dataSetTreeItemDto.Children.Any();
            }


            if (organizationalStructure.OrgStructureTemplate == OrgStructureTemplate.Function)
            {
                var childrenList = new List<DataSetTreeItemDto>();
                var primaryKeyOfDataSet = dataSet.Fields.First(v => v.IsPrimaryKey);
                // The parent's dataset is found through the parent node's Id, which is a dataset
                // id. A root node with no Parent yields null here and for previousData.
                var parentDataSet = organizationalStructure.DataSets.FirstOrDefault(v =>
                    v.Id == dataSetTreeItemDto.Parent?.Id);
                var parentPrimaryKey = parentDataSet?.Fields?.FirstOrDefault(v => v.IsPrimaryKey);
                // Function templates descend one hierarchy level at a time, to whatever dataset
                // GetNextHierarchicalDataSet names as next.
                var nextDataSet = organizationalStructure.GetNextHierarchicalDataSet(dataSet);
                var currentData = dataSetTreeItemDto.Data[primaryKeyOfDataSet.BuildField()];
                var previousData = dataSetTreeItemDto.Parent?.Data[parentPrimaryKey!.BuildField()];

                if (nextDataSet is not null)
                {
                    var expandTreeToDepthDtoFirst =
                        expandTreeToDepthDto.FirstOrDefault(v => v.DataSet.Id == nextDataSet.Id);
                    // Returning here ends BuildTree for this node, leaving Children empty and
                    // IsChildExpanded false.
                    if (expandTreeToDepthDtoFirst is null) return;

                    var childrenNested = expandTreeToDepthDtoFirst.Data.Where(v =>
                    {
                        // Rows with a PositionId column must match both this node's key and the
                        // parent's key. For example, under position "P1" whose parent unit is
                        // "U1", a row with PositionId "P1" and OrgStructId "U2" is rejected. Rows
                        // without the column match on OrgStructId alone.
                        if (v.TryGetValue("PositionId", out var positionId))
                            return positionId?.ToString() == currentData &&
                                   v["OrgStructId"].ToString() == previousData;
                        return v["OrgStructId"].ToString() == currentData;
                    }).ToArray();

                    if (childrenNested.Length == 0) return;

                    var nextChildDataSet =
                        organizationalStructure.GetNextHierarchicalDataSet(nextDataSet);
                    var nextPk = nextDataSet.Fields.First(v => v.IsPrimaryKey);
                    var childrenOfChildNested = childrenNested.Select(v =>
                    {
                        var nextId = v[nextPk.BuildField()].ToString()!;
                        var nextChild = new DataSetTreeItemDto
                        {
                            Id = nextDataSet.Id,
                            DataSetName = nextDataSet.Name,
                            Fields = nextDataSet.Fields
                                .OrderBy(f => f.DisplayOrder)
                                .Select(field => field.SanitizeDataSetField(nextDataSet.Name)).ToList(),
                            Data = v.Where(d => !excludeKeys.Contains(d.Key)).ToDictionary(d => d.Key,
                                d => d.Value?.ToString()),
                            HaveChildren = nextChildDataSet is not null && v.TryGetValue("HasChildren", out var haveChildren) &&
                                           Convert.ToBoolean(Convert.ToInt32(haveChildren)),
                            HaveSelfReferenceChildren = v.TryGetValue("HasSelfReferenceChildren", out var haveSelfReferenceChildren) &&
                                                        Convert.ToBoolean(Convert.ToInt32(haveSelfReferenceChildren)),
                            IsSelected = expandTreeHelper.Keys[nextDataSet.Id].FirstOrDefault(d =>
                                d.Value == nextId)?.Expanded ?? false,
                            Parent = dataSetTreeItemDto
                        };
                        // The next dataset's rows become the data for the recursion, so that
                        // child's self-reference lookup searches them.
                        BuildTree(nextChild, [.. expandTreeToDepthDtoFirst.Data], nextDataSet, expandTreeToDepthDto, organizationalStructure,
                            expandTreeHelper, excludeKeys);
                        return nextChild;
                    });

                    // Enumeration happens here, after the empty check above, so Children is
                    // replaced only when matching rows exist.
                    childrenList.AddRange(childrenOfChildNested);
                    dataSetTreeItemDto.Children = childrenList;
                    dataSetTreeItemDto.IsChildExpanded = dataSetTreeItemDto.Children.Any();
                }
            }
        }
    }
}
