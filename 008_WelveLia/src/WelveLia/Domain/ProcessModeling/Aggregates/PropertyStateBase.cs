using System.Text.Json.Serialization;
using JetBrains.Annotations;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Base property state holding a property id, its template id, a string value, and an optional additional value.
/// </summary>
[UsedImplicitly]
[JsonDerivedType(typeof(NodePropertyState), "node")]
[JsonDerivedType(typeof(ConnectorPropertyState), "connector")]

public abstract record PropertyStateBase
{
    /// <summary>
    /// The setters are public so System.Text.Json can fill instances made through the parameterless
    /// constructor. The "node"/"connector" discriminator picks the concrete type.
    /// </summary>
    public Guid PropertyId { get; set; }
    public int PropertyTemplateId { get; set; }
    public string? Value { get; set; }
    /// <summary>
    /// No base constructor sets this; derived constructors must assign it themselves.
    /// </summary>
    public string? AdditionalValue { get; set; }

    /// <summary>
    /// Initializes a new empty instance (required for JSON deserialization).
    /// </summary>
    protected PropertyStateBase()
    {
    }

    /// <summary>
    /// Initializes a new instance with the given property identity and value.
    /// </summary>
    protected PropertyStateBase(Guid propertyId, int propertyTemplateId, string? value)
    {
        PropertyId = propertyId;
        PropertyTemplateId = propertyTemplateId;
        Value = value;
    }
}
