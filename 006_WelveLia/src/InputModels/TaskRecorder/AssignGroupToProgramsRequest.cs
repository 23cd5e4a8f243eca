/*
 * Asks for one group, given by id, to be assigned to the listed program ids.
 */
namespace WelveLia.InputModels.TaskRecorder;

public class AssignGroupToProgramsRequest
{
    public List<int> ProgramIds { get; set; }
    public Guid GroupId { get; set; }
}
