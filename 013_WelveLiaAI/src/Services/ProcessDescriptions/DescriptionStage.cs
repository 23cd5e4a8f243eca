/*
 * Lowercase string codes for process-description stages, declared from reading to composing.
 */
namespace WelveLia.AI.Services.ProcessDescriptions;

public static class DescriptionStage
{
    public const string Reading = "reading";
    public const string Analyzing = "analyzing";
    public const string Extracting = "extracting";
    public const string Composing = "composing";
}
