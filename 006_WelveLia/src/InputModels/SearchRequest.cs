/*
 * Holds an optional search string, which is null when omitted.
 */
namespace WelveLia.InputModels;

public class SearchRequest
{
    public string? Search { get; set; }
}
