/*
 * Callout kinds with implicit values: Default is 0, Description is 1.
 */
namespace WelveLia.Domain.ProcessModeling.Enums;

public enum CalloutType
{
    Default,
    Description
}
