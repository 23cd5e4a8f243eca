using System.Reflection;

namespace WelveLia.Shared.Constants;

/// <summary>
/// A prohibition is valid when it is one of the predefined pairs in RecordingRulesConstants.ProhibitionKeys.
/// </summary>
public static class RecordingProhibitionChecker
{
    private static readonly HashSet<RecordingRulesConstants.CreateRecordingProhibition> Known = Collect(typeof(RecordingRulesConstants.ProhibitionKeys));

    private static HashSet<RecordingRulesConstants.CreateRecordingProhibition> Collect(Type type) =>
        type.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => f.GetValue(null)).OfType<RecordingRulesConstants.CreateRecordingProhibition>()
            .Concat(type.GetNestedTypes().SelectMany(Collect)).ToHashSet();

    public static bool IsValidProhibitionKey(RecordingRulesConstants.CreateRecordingProhibition prohibition) => Known.Contains(prohibition);
}
