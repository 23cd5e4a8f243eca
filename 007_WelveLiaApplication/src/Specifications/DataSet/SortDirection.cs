/*
 * Two sort directions, each tagged with a Description attribute holding a key string.
 */
using System.ComponentModel;

namespace WelveLia.Application.Specifications.DataSet;

/// <summary>
/// Направление сортировки.
/// </summary>
public enum SortDirection
{
    [Description("ModuleFilters_ascending")]
    Ascending,

    [Description("ModuleFilters_descending")]
    Descending
}
