/*
 * Schedule import that adds a UTC offset in minutes to the shared file import fields.
 */
namespace WelveLia.InputModels.TaskRecorder;

using WelveLia.InputModels.Shared;

public class ImportScheduleRequest : FileImportRequest
{
    public int UtcOffsetMinutes { get; set; }
}
