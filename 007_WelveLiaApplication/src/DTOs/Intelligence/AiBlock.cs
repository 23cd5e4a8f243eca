using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// A block of a structured AI message. Written with its kind first, as "type".
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(TextBlock), "text")]
[JsonDerivedType(typeof(InsightBlock), "insight")]
[JsonDerivedType(typeof(ChartBlock), "chart")]
[JsonDerivedType(typeof(TableBlock), "table")]
[JsonDerivedType(typeof(ActionsBlock), "actions")]
[JsonDerivedType(typeof(FormBlock), "form")]
[JsonDerivedType(typeof(GraphBlock), "graph")]
[JsonDerivedType(typeof(ProgressBlock), "progress")]
[JsonDerivedType(typeof(ComparisonBlock), "comparison")]
[JsonDerivedType(typeof(ToolCallBlock), "toolCall")]
[JsonDerivedType(typeof(ProcessMapBlock), "processMap")]
[JsonDerivedType(typeof(MapGenerationBlock), "mapGeneration")]
public abstract record AiBlock
{
    /// <summary>Text for the model only; removed before the block goes to the UI.</summary>
    public string? ModelGuidance { get; init; }
}
