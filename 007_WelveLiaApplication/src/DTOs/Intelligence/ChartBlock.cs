using System.Text.Json;

namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// A/chart block carrying structured data for frontend rendering.
/// Maps to the <c>a2-chart</c> markdown code fence language.
/// Data is always passed through — never generated or distorted by the model.
/// </summary>
public sealed record ChartBlock : AiBlock
{
    /// <summary>Chart type: bar, line, histogram, scatter, trend.</summary>
    public required string ChartType { get; init; }

    /// <summary>Chart title for display.</summary>
    public string? Title { get; init; }

    /// <summary>Structured data records to render — passed as-is from tool output.</summary>
    public required IReadOnlyList<Dictionary<string, JsonElement>> Data { get; init; }

    /// <summary>Field name used for the X-axis.</summary>
    public required string XField { get; init; }

    /// <summary>Field name used for the Y-axis.</summary>
    public required string YField { get; init; }

    /// <summary>Optional field for series grouping (color by category).</summary>
    public string? SeriesField { get; init; }

    /// <summary>Suggested chart height in pixels (default 300).</summary>
    public int Height { get; init; } = 300;
}
