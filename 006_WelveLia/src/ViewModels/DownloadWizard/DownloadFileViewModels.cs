/*
 * View models for a file-download wizard: uploading a file, choosing one of its parameters, and
 * previewing the queried data page by page. CopyBasePaginator builds a paged preview response from
 * an existing paginator, the query data and a row count.
 */
using WelveLia.SerializationTypes;
using WelveLia.ViewModels.Paginator;

namespace WelveLia.ViewModels.DownloadWizard;

public class GetPagedFileDataResponse : BasePaginator
{
    public QueryData QueryData { get; set; }
}

public static class GetPagedFileDataResponseExtensions
{
    /// <summary>
    /// Writes into the given response and returns that same instance. TotalCount is set twice, and
    /// the totalCount argument, assigned last, is the value the response keeps. The other paging,
    /// filter, search and sort values are taken from the paginator.
    /// </summary>
    public static GetPagedFileDataResponse CopyBasePaginator(this GetPagedFileDataResponse response, BasePaginator paginator, QueryData queryData,
        long totalCount)
    {
        response.TotalCount = paginator.TotalCount;
        response.Filters = paginator.Filters;
        response.Pager = paginator.Pager;
        response.SearchText = paginator.SearchText;
        response.SortColumn = paginator.SortColumn;
        response.SortDirection = paginator.SortDirection;
        response.QueryData = queryData;
        response.TotalCount = totalCount;

        return response;
    }
}

public class UploadFileAndPreviewViewModel
{
    public string FileName { get; set; }
    public string SelectedFileParameter { get; set; }
    public string[] FileParameters { get; set; }
    public QueryData QueryData { get; set; }
    public long TotalCount { get; set; }
}

public class UploadFileViewModel
{
    public string CacheSourceConfigName { get; set; }
    public string FileName { get; set; }
    public string FileNameInitial { get; set; }
    public string SelectedFileParameter { get; set; }
    public string[] FileParameters { get; set; }
}
