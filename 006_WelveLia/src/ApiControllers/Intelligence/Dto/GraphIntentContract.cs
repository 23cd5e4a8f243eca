using WelveLia.AI.Services.Intelligence.GraphCopilot;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>JSON contract of the graph-intent endpoint.</summary>
public static class GraphIntentContract
{
    public static object ProjectResponse(GraphIntentResult result) =>
        new { intent = result.Intent, understood = result.Understood, reason = result.Reason };
}
