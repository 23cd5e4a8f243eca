/*
 * Paginator for user connectors, carrying them as raw JSON plus a type string.
 */
using System.Text.Json;

namespace WelveLia.ViewModels.Paginator;

public class UserConnectorsPaginator : BasePaginator
{
    public JsonElement UserConnectors { get; set; }

    public string? Type { get; set; }
}
