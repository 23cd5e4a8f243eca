/*
 * Request shapes for importing file rows into directory tables. ImportTablesDataRequest wraps
 * per-directory ImportTableModel entries of row keys to add, update or remove.
 * ImportTablesDataWithMatchingRequest does the same for one directory and pairs its columns with
 * file columns through MatchColumn.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Infrastructure.Auth.ActionFilters;

namespace WelveLia.InputModels;

public class ImportTablesDataRequest : IHasResourceRequests
{
    [Required]
    public string FileName { get; set; }

    public List<ImportTableModel>? Data { get; set; }

    /// <summary>
    /// Hands back Data unchanged through covariance, so the result is null when Data is null.
    /// </summary>
    public IEnumerable<IResourceRequest>? GetResourceRequests() => Data;
}

public class ImportTableModel : IResourceRequest
{
    public Guid DirectoryId { get; set; }

    public List<string>? RowKeysToAdd { get; set; }

    public List<string>? RowKeysToUpdate { get; set; }

    public List<string>? RowKeysToRemove { get; set; }

    /// <summary>
    /// Each entry's resource id is its directory Guid as text.
    /// </summary>
    public string GetResourceId() => DirectoryId.ToString();
}

public class ImportTablesDataWithMatchingRequest : SourceRequest
{
    [Required]
    public Guid DirectoryId { get; set; }

    public bool WithoutHeaderRow { get; set; }

    public MatchColumn[]? MatchingColumns { get; set; }

    public List<string>? RowKeysToAdd { get; set; }

    public List<string>? RowKeysToUpdate { get; set; }

    public List<string>? RowKeysToRemove { get; set; }
}

public class MatchColumn
{
    public string? ColumnAlias { get; set; }

    public string? ColumnName { get; set; }

    public string? FileColumnAlias { get; set; }

    public int FileIndexColumn { get; set; }
}
