/*
 * Holds the rows to insert into one dataset, identified by its id.
 */
namespace WelveLia.Services.OrgStructure;

public sealed record OrgStructureInsert(Guid DataSetId, List<Dictionary<string, object>> Rows);
