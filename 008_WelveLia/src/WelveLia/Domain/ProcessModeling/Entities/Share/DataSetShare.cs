/*
 * Specialises the base share for a data set. It gives the required data set Guid as the entity id
 * string and always reports the DataSet resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Share;

public class DataSetShare : EntityShare
{
    public required Guid DataSetId { get; init; }
    public DataSet? DataSet { get; init; }

    public override string EntityIdAsString => DataSetId.ToString();

    public override AccessRuleResourceType AccessRuleResourceType =>
        AccessRuleResourceType.DataSet;
}
