/*
 * Describes a data source to use: its name, type, a type-specific parameter, column matches and
 * row count.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.InputModels;

public class SourceRequest
{
    public string SourceName { get; set; }

    public DataSourceType SourceType { get; set; }

    public string SourceParameter { get; set; }

    /// <summary>
    /// Starts as an empty array when no columns are sent.
    /// </summary>
    public MatchColumn[] MatchingColumns { get; set; } = [];

    public bool FirstRowIsNotHeader { get; set; }

    public long TotalRows { get; set; }
}
