/*
 * Page number and page size; Take and Skip turn them into query offsets and are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Paginator;

public class Pager
{
    /// <summary>
    /// Обьекты пагинации
    /// </summary>
    public int CurrentPage { get; set; }

    public int CountOnPage { get; set; }

    [JsonIgnore]
    public int Take => CountOnPage;

    /// <summary>
    /// CurrentPage counts from 1: page 3 with 20 per page skips 40, page 1 skips 0.
    /// </summary>
    [JsonIgnore]
    public int Skip => CountOnPage * (CurrentPage - 1);
}
