/*
 * Paged process-name search that starts at page 1 with 50 items and adds an OnlyNew filter.
 */
namespace WelveLia.InputModels.TaskRecorder;

using WelveLia.InputModels.Shared;

public class ProcessNamesFromEventsRequest : PaginationSearchRequest
{
    public bool OnlyNew { get; set; }
}
