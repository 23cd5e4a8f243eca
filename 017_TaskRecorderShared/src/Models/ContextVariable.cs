/*
 * Holds one named context value with its declared type, level, scope and kind; Type defaults to
 * object.
 */
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models;

public class ContextVariable
{
    public string Name { get; set; }
    public object Value { get; set; }
    public Type Type { get; set; } = typeof(object);
    public int Level { get; set; }
    public bool OnlyForChild { get; set; }
    public string ScopeName { get; set; }
    public DataElementType VariableType { get; set; }

    /// <summary>
    /// Makes a shallow copy, so the clone shares the same Value and Type references.
    /// </summary>
    internal ContextVariable Clone()
    {
        return (ContextVariable)MemberwiseClone();
    }
}
