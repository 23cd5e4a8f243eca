/*
 * Specialises the base access request for a data set. It exposes the data set's Guid as a string
 * and reports the DataSet resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Share;

public class DataSetAccessRequest : EntityAccessRequest
{
    public required Guid DataSetId { get; init; }
    /// <summary>
    /// Optional navigation; DataSetId alone identifies the target.
    /// </summary>
    public DataSet? DataSet { get; init; }

    public override string EntityIdAsString => DataSetId.ToString();

    public override AccessRuleResourceType AccessRuleResourceType =>
        AccessRuleResourceType.DataSet;
}
