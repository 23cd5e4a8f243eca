/*
 * Event-log export formats. Xlsx has value 0 and so is the default.
 */
namespace WelveLia.InputModels.TaskRecorder;

public enum ExportEventLogFormat
{
    Xlsx = 0,
    Csv = 1
}
