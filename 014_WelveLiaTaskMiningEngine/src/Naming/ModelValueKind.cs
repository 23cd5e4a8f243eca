namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// The kind of a node in a <see cref="ModelValue"/> tree: JSON's six value
/// kinds.
/// </summary>
internal enum ModelValueKind
{
    /// <summary>A JSON object: a sequence of properties.</summary>
    Object,

    /// <summary>A JSON array: an indexed sequence of values.</summary>
    Array,

    /// <summary>A JSON string.</summary>
    String,

    /// <summary>A JSON number.</summary>
    Number,

    /// <summary>A JSON boolean.</summary>
    Boolean,

    /// <summary>A JSON <c>null</c>.</summary>
    Null
}
