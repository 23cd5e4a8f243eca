/*
 * Kebab-case string codes for findings on a process model outline. Naming findings cover unnamed
 * elements, unnamed end events, foreign-language labels and empty properties. Structural findings
 * cover isolated steps, dead-end steps, disconnected models, multi-instance elements without a
 * collection, and unlabeled branches.
 */
namespace WelveLia.AI.Services.ProcessDescriptions;

public static class OutlineFindingCode
{
    public const string UnnamedElement = "unnamed-element";
    public const string UnnamedEndEvent = "unnamed-end-event";
    public const string ForeignLanguageLabel = "foreign-language-label";
    public const string EmptyProperty = "empty-property";
    public const string IsolatedStep = "isolated-step";
    public const string DeadEndStep = "dead-end-step";
    public const string DisconnectedModel = "disconnected-model";
    public const string MultiInstanceWithoutCollection = "multi-instance-without-collection";
    public const string UnlabeledBranch = "unlabeled-branch";
}
