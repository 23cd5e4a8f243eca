namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Command to add a property to a connector in a process map.
/// This command is kept for backward compatibility with import/migration processes.
/// </summary>
[Obsolete("Use UpdatePropertyValueToConnectorMapCommand with upsert pattern instead. Kept for import/migration compatibility.")]
public sealed record AddPropertyToConnectorMapCommand(
    Guid ConnectorId,
    int PropertyTemplateId,
    string Value,
    Guid? PropertyId = null) : BaseMapCommand
{
    /// <summary>
    /// Gets or initializes the unique identifier of the connector.
    /// </summary>
    public Guid ConnectorId { get; init; } = ConnectorId;

    /// <summary>
    /// Gets or initializes the property template identifier.
    /// </summary>
    public int PropertyTemplateId { get; init; } = PropertyTemplateId;

    /// <summary>
    /// Gets or initializes the property value.
    /// </summary>
    public string Value { get; init; } = Value;

    /// <summary>
    /// Gets or initializes the optional property identifier.
    /// </summary>
    public Guid? PropertyId { get; init; } = PropertyId;
}
