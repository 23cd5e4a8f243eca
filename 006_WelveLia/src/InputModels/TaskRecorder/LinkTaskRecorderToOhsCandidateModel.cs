/*
 * Adds a user SID and an object GUID, both as strings, to the employee fields.
 */
namespace WelveLia.InputModels.TaskRecorder;

public class LinkTaskRecorderToOhsCandidateModel : OhsEmployeeModel
{
    public string UserSid { get; set; }

    public string ObjectGuid { get; set; }
}
