/*
 * Pairs a set of datasets with the relationships between them.
 */
namespace WelveLia.Services.OrgStructure;

using WelveLia.Domain.ProcessModeling.Entities.DataSets;

public sealed record BrDatasetsBundle(IReadOnlyCollection<DataSet> Datasets,
                                      IReadOnlyCollection<DataSetRelationship> Relationships);
