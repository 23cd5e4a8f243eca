/*
 * Loads the Business Roles assigned to one org-structure node by querying a junction dataset's
 * table. GetRolesForNodeAsync fetches the org structure with its datasets and picks the node
 * dataset by id. ResolveBrJunctionFor maps that node dataset to a junction dataset, and the role
 * dataset, with its key and main fields, is found by flags. The junction's composite-key fields,
 * ordered by DisplayOrder, are split into leading node columns and one trailing role column. The
 * tail of the supplied key path is aligned with those node columns. ExecuteRolesQueryAsync then
 * builds a join query with SelectQueryBuilder, runs it and maps each row to a DTO.
 */
namespace WelveLia.Services.OrgStructure;

using Application.DTOs.OrgStruct;
using Application.Exceptions;
using Application.Interfaces.DataSets;
using Application.Specifications.DataSet;
using Domain.ProcessModeling.Entities.DataSets;
using Infrastructure.Persistence.Builders;
using Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using Infrastructure.Persistence.Builders.SqlBuilders.Context;

public sealed class OrgStructureBusinessRolesService : Application.Interfaces.OrgStructure.IOrgStructureBusinessRolesService
{
    /*
     * Given the selected node's dataset id and the full reporting-chain node key path, resolve
     * the matching rel-junction dataset (by node type) and load the Business Roles assigned to that node.
     */
    public async Task<List<BusinessRoleAssignmentDto>> GetRolesForNodeAsync(Guid    nodeDatasetId,
                                                                           IReadOnlyList<string> nodeKeys,
                                                                           CancellationToken cToken)
    {
        // An empty key path is rejected before any lookup is made.
        if (nodeKeys.Count < 1)
            throw new BadRequestException("BusinessRolesNodeKeysInvalid");

        var orgStructure = await _orgStructureService.GetOrgStructureWithDataSetAsync(cToken)
                           ?? throw new NotFoundException("OrgStructureNotFound");

        // The node dataset must be one of the org structure's own datasets; an unknown id gives
        // NotFound rather than BadRequest.
        var nodeDataset = orgStructure.DataSets.FirstOrDefault(ds => ds.Id == nodeDatasetId)
                          ?? throw new NotFoundException("DataSetNotFound");

        var junctionDataset = ResolveBrJunctionFor(nodeDataset, orgStructure);

        var businessRoleDataset = orgStructure.DataSets.FirstOrDefault(ds => ds.DisplayOrder == 6)
                                  ?? throw new NotFoundException("BusinessRoleDatasetNotFound");

        // The order matters here: after sorting by DisplayOrder, the last composite-key field is
        // taken as the role column and all earlier ones as node columns.
        var juncFks         = junctionDataset.Fields
                                             .Where(f => f.IsPartOfCompositePrimaryKey)
                                             .OrderBy(f => f.DisplayOrder)
                                             .ToList();

        if (juncFks.Count < 2)
            throw new BusinessValidationException("BusinessRolesJunctionShapeMismatch");

        // For example, four composite-key fields give three node columns and one role column.
        var nodeFkCount    = juncFks.Count - 1;

        // Extra keys are allowed, but fewer keys than node columns cannot fill the filter.
        if (nodeKeys.Count < nodeFkCount)
            throw new BusinessValidationException("BusinessRolesJunctionShapeMismatch");

        var nodeFkFields   = juncFks.Take(nodeFkCount).ToList();
        var roleFkField    = juncFks[^1];
        // Only the trailing keys are used, so the deepest part of the path is matched. With keys
        // ["a","b","c","d"] and two node columns, this gives ["c","d"], which are paired by index
        // with nodeFkFields.
        var nodeKeysForQuery = nodeKeys.Skip(nodeKeys.Count - nodeFkCount).ToList();

        // The role table's own key is a primary-key field that is not part of a composite key; if
        // several qualify, the first one is used.
        var brPkField      = businessRoleDataset.Fields
                                                .FirstOrDefault(f => f.IsPrimaryKey && !f.IsPartOfCompositePrimaryKey)
                              ?? throw new BusinessValidationException("BusinessRolePrimaryKeyNotFound");
        // The first IsMain field supplies both the returned Name and the sort order.
        var brNameField    = businessRoleDataset.Fields
                                                .FirstOrDefault(f => f.IsMain)
                              ?? throw new BusinessValidationException("BusinessRoleMainFieldNotFound");

        return await ExecuteRolesQueryAsync(junctionDataset, businessRoleDataset, nodeFkFields, nodeKeysForQuery,
                                            roleFkField, brPkField, brNameField, cToken);
    }

    /// <summary>
    /// Only node datasets with DisplayOrder 1, 2 or 3 are supported, mapped to junction
    /// DisplayOrder 7, 8 or 9. Any other value raises BadRequest.
    /// </summary>
    internal static DataSet ResolveBrJunctionFor(DataSet nodeDataset, Domain.ProcessModeling.Entities.OHS.OrganizationalStructure orgStructure)
    {
        var junctionDisplayOrder = nodeDataset.DisplayOrder switch
        {
            1 => 7,
            2 => 8,
            3 => 9,
            _ => throw new BadRequestException("BusinessRolesUnsupportedNodeTable")
        };

        return orgStructure.DataSets.FirstOrDefault(ds => ds.DisplayOrder == junctionDisplayOrder)
               ?? throw new NotFoundException("BusinessRolesJunctionNotFound");
    }

    private async Task<List<BusinessRoleAssignmentDto>> ExecuteRolesQueryAsync(DataSet                   junctionDataset,
                                                                               DataSet                   businessRoleDataset,
                                                                               IReadOnlyList<DataSetField> nodeFkFields,
                                                                               IReadOnlyList<string>      nodeKeys,
                                                                               DataSetField              roleFkField,
                                                                               DataSetField              brPkField,
                                                                               DataSetField              brNameField,
                                                                               CancellationToken         cToken)
    {
        // Each physical table name is the schema plus "dataset_" and the dataset's Guid, with
        // every part quoted through the dialect.
        var schema         = _dialect.QuoteIdentifier(Infrastructure.Persistence.Configuration.SchemaNames.DataSets);
        var junctionTable  = $"{schema}.{_dialect.QuoteIdentifier($"dataset_{junctionDataset.Id}")}";
        var rolesTable     = $"{schema}.{_dialect.QuoteIdentifier($"dataset_{businessRoleDataset.Id}")}";

        var brPkCol        = Br(brPkField.Name);
        var brNameCol      = Br(brNameField.Name);

        // The aliases "j" and "br" given here must match the prefixes that the Brj and Br helpers
        // emit, or the column references will not resolve.
        var q = new SelectQueryBuilder(_dialect, new QueryContext(_dialect, null))
                .Select($"{brPkCol} AS \"Id\"", $"{brNameCol} AS \"Name\"")
                .WithTableName(junctionTable, alias: "j")
                .Join(Application.Enums.DataSet.JoinTypes.Inner,
                      rolesTable, alias: "br", condition: $"{Brj(roleFkField.Name)} = {brPkCol}");

        // Adds one Equals filter per node column, using the key at the same index; both lists have
        // the same length by construction.
        for (var i = 0; i < nodeFkFields.Count; i++)
            q.Where(Brj(nodeFkFields[i].Name), FilterOperator.Equals, nodeKeys[i]);

        q.OrderBy(brNameCol);

        var sql    = q.Build();
        // The builder's collected parameters are passed along with the SQL text.
        var rows   = await _sqlDatabaseService.ExecuteQueryAsync(sql, cToken, q.GetParameters());

        // Null column values become empty strings, so a DTO never carries a null Id or Name.
        return rows.Select(row => new BusinessRoleAssignmentDto
        {
            Id   = row["Id"]?.ToString()   ?? string.Empty,
            Name = row["Name"]?.ToString() ?? string.Empty
        }).ToList();
    }

    // "j" = junction alias, "br" = rolesTable alias.
    private string Brj(string column) => _dialect.QuoteIdentifier("j")  + "." + _dialect.QuoteIdentifier(column);
    private string Br(string column)  => _dialect.QuoteIdentifier("br") + "." + _dialect.QuoteIdentifier(column);

    /// <summary>
    /// All three dependencies are supplied through the constructor and never reassigned.
    /// </summary>
    private readonly WelveLia.Application.Interfaces.OrgStructure.IOrgStructureService _orgStructureService;
    private readonly ISqlDatabaseService              _sqlDatabaseService;
    private readonly ISqlDialect                      _dialect;

    public OrgStructureBusinessRolesService(Application.Interfaces.OrgStructure.IOrgStructureService orgStructureService,
                                            ISqlDatabaseService              sqlDatabaseService,
                                            ISqlDialect                      dialect)
    {
        _orgStructureService = orgStructureService;
        _sqlDatabaseService  = sqlDatabaseService;
        _dialect             = dialect;
    }
}
