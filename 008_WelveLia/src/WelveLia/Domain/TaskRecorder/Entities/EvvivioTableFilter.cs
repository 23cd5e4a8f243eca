/*
 * Sort field and direction plus page index and size; every member may be left unset.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public class EvvivioTableFilter
{
    public string? SortOrder { get; set; } = null!;

    public string? SortField { get; set; } = null!;

    public int? PageIndex { get; set; }

    public int? PageSize { get; set; }
}
