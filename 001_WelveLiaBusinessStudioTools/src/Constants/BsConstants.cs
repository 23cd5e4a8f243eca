/*
 * Matches notation names case-insensitively, so "BPMN" is accepted as "bpmn".
 */
namespace WelveLia.BusinessStudioTools.Constants;

internal static class BsConstants
{
    public static readonly HashSet<string> SupportedNotations =
        new(StringComparer.OrdinalIgnoreCase) { "epc", "bpmn" };
}
