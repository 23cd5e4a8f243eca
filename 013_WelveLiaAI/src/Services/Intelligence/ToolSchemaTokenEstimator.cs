/*
 * Sums a rough token cost for the tool definitions sent to the model. Each tool adds a fixed 12
 * tokens plus estimates for its name and its description (empty when null). For AIFunction tools,
 * the raw JSON schema text of the parameters is added as well.
 */
using Microsoft.Extensions.AI;
using WelveLia.AI.Services.ConversationHistory;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Оценка токенов payload tool schema (имя, описание, JSON schema параметров).
/// </summary>
public static class ToolSchemaTokenEstimator
{
    private const int PerToolOverheadTokens = 12;

    public static int Estimate(IEnumerable<AITool> tools, ITokenEstimator tokenEstimator)
    {
        var sum = 0;
        foreach (var tool in tools)
        {
            sum += PerToolOverheadTokens;
            sum += tokenEstimator.EstimateTokens(tool.Name);
            sum += tokenEstimator.EstimateTokens(tool.Description ?? string.Empty);
            // Tools that are not AIFunction add no schema tokens.
            if (tool is AIFunction function)
            {
                sum += tokenEstimator.EstimateTokens(function.JsonSchema.GetRawText());
            }
        }

        return sum;
    }
}
