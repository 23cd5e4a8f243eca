/*
 * Mutable transfer objects for a list of requested actions, with non-null defaults on every
 * property except RelatedInsightId.
 */
namespace WelveLia.AI.Services.Discovery.Modules;

public sealed class ActionResponseWrapper
{
    public ActionRequestDto[] Actions { get; set; } = [];
}

public sealed class ActionRequestDto
{
    public string ActionType { get; set; } = "";
    public string Reasoning { get; set; } = "";
    public string? RelatedInsightId { get; set; }
    public Dictionary<string, string> Parameters { get; set; } = [];
}
