using WelveLia.Shared.Interfaces.Common;

namespace WelveLia.SerializationTypes;

/// <summary>
/// One changed parameter for the audit log: its name, the value before and after, and the value
/// that the log shows for it (see <see cref="IChangedParameter.Value"/>).
/// </summary>
public class ChangedParameterRecord : IChangedParameter
{
    public ChangedParameterRecord() { }

    public ChangedParameterRecord(string parameterName, string oldValue, string newValue) =>
        (ParameterName, OldValue, NewValue) = (parameterName, oldValue, newValue);

    public string ParameterName { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    public string Value { get; set; }
}
