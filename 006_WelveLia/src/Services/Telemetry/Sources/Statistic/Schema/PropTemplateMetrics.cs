/*
 * One property template row: its identifier, its data type and a set of feature flags.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct PropTemplateMetrics
{
    public required int PropTemplateId { get; init; }
    public required bool DisplayProperty { get; init; }
    public required bool RequiredProperty { get; init; }
    public required bool HaveDescription { get; init; }
    public required string DataType { get; init; }
    public required bool DefaultValue { get; init; }
    public required bool Inheritance { get; init; }
    public required bool AttachingMultiple { get; init; }
    /// <summary>
    /// These three flags are nullable, so unlike the plain bool flags above they can be left
    /// without a value.
    /// </summary>
    public required bool? ShowAdditionalInformation { get; init; }
    public required bool? CascadingProperty { get; init; }
    public required bool? AddColumn { get; init; }
}
