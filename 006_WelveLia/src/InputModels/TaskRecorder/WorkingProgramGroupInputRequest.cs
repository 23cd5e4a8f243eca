/*
 * Carries only the name of a working program group.
 */
namespace WelveLia.InputModels.TaskRecorder;

public class WorkingProgramGroupInputRequest
{
    public string Name { get; set; }
}
