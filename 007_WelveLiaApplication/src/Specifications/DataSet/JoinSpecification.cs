/*
 * Describes one join: the data set to join, the join type and the field pairs matched.
 */
using WelveLia.Application.Enums.DataSet;

namespace WelveLia.Application.Specifications.DataSet;


public class JoinSpecification
{
    public required Guid JoinDataSetId { get; set; }
    public required JoinTypes JoinType { get; set; }
    public required IEnumerable<JoinFieldSpecification> Fields { get; set; }
}
