namespace WelveLia.Services.NotationConnectionsValidator.Models;

/// <summary>
/// From and To must match rule-file header names exactly, case included. The three parts of
/// ConnectionType go to the connection-type helper in order.
/// </summary>
public sealed record CanConnectRequest
{
    /// <summary>
    /// Ссылка на исходный узел.
    /// </summary>
    public required string From { get; init; }

    /// <summary>
    /// Ссылка на дочерний узел.
    /// </summary>
    public required string To { get; init; }

    /// <summary>
    /// Тип связи.
    /// </summary>
    /// <remarks>
    /// TypeName - диаграмма
    /// SubType - тип связи (composition, aggregation, ...)
    /// CustomType - кастомный тип связи (dependencies, peering, ...)
    /// </remarks>
    public required (string TypeName, string SubType, string? CustomType) ConnectionType { get; init; }
}
