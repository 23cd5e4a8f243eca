/*
 * Carries activity query criteria: department, recorder and program lists that start empty rather
 * than null, a single process string, a date range, paging, sorting, a URL switch and an optional
 * recorder Guid.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public class ActivityEventsFilter
{
    public string[] Department { get; set; } = [];
    public int[] Recorders { get; set; } = [];
    public string[] WorkingPrograms { get; set; } = [];
    public string WorkingProcesses { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string SortField { get; set; }
    public string SortDirection { get; set; }
    public bool IncludeUrl { get; set; }
    public Guid? RecorderId { get; set; }
}
