using System.Diagnostics.CodeAnalysis;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// A node of a model answer as <see cref="ModelJson"/> reads it. Strings, arrays and objects keep
/// their content; numbers and booleans keep only their kind.
/// </summary>
internal sealed class ModelValue
{
    private readonly object? content;

    private ModelValue(ModelValueKind kind, object? content)
    {
        Kind = kind;
        this.content = content;
    }

    public ModelValueKind Kind { get; }

    public static ModelValue Number { get; } = new(ModelValueKind.Number, null);
    public static ModelValue Boolean { get; } = new(ModelValueKind.Boolean, null);
    public static ModelValue Null { get; } = new(ModelValueKind.Null, null);

    public static ModelValue FromString(string text) => new(ModelValueKind.String, text);
    public static ModelValue FromArray(IReadOnlyList<ModelValue> items) => new(ModelValueKind.Array, items);
    public static ModelValue FromObject(ModelObject members) => new(ModelValueKind.Object, members);

    public bool TryGetObject([NotNullWhen(true)] out ModelObject? members) => (members = content as ModelObject) is not null;

    public bool TryGetString([NotNullWhen(true)] out string? text) => (text = content as string) is not null;
}

/// <summary>A JSON object's members in the order first seen; a repeated key keeps its place and takes the later value.</summary>
internal sealed class ModelObject() : OrderedDictionary<string, ModelValue>(StringComparer.Ordinal)
{
    public void Set(string key, ModelValue value) => this[key] = value;
}
