/*
 * Filters a tree node query by parent ids, approval state and search text, with flags for full
 * branches and parents.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.InputModels;

public class TreeNodeDynamicRequest
{
    public List<Guid?> ParentIds { get; set; }
    public ApprovalState? Status { get; set; }
    public bool FullBranch { get; set; }
    public string Search { get; set; }
    public bool WithParents { get; set; }
}
