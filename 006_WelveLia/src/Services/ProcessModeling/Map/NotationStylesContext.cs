using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Holds the notation styles (stencils + connectors) resolved for a single map load.
///
/// Lookups are keyed case-insensitively: the element-name keys are the lower-cased element names,
/// and the connector keys are the rendered <c>ConnectionType</c> strings.
/// </summary>
internal sealed class NotationStylesContext
{
    private readonly IReadOnlyDictionary<int, NotationElementDTO> _elements;
    private readonly IReadOnlyDictionary<string, NotationConnectorStyleDto> _connectorStyles;
    private readonly IReadOnlyDictionary<string, StylesDTO> _elementStyles;

    public NotationStylesContext(
        IReadOnlyDictionary<int, NotationElementDTO> elements,
        IReadOnlyCollection<NotationConnectorDto> connectors)
    {
        _elements = elements;
        // ToDictionary throws on a duplicate key. Because the comparer ignores case, two elements
        // whose names differ only in case also collide and fail construction.
        _elementStyles = elements.Values.ToDictionary(
            e => e.Name.ToLowerInvariant(), e => e.Styles, StringComparer.OrdinalIgnoreCase);
        // Each ConnectionType may appear only once; a repeated value throws during construction.
        _connectorStyles = connectors.ToDictionary(
            c => c.ConnectionType.ToString(), c => c.Style, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the resolved node styles for <paramref name="nodeType"/>
    /// (compared case-insensitively), or <c>null</c> when none are known.
    /// </summary>
    public StylesDTO? GetNodeStyles(string nodeType)
        => _elementStyles.TryGetValue(nodeType, out var styles) ? styles : null;

    /// <summary>
    /// Returns the resolved connector styles for the rendered <paramref name="connectionType"/> string,
    /// or <c>null</c> when none are known.
    /// </summary>
    public NotationConnectorStyleDto? GetConnectorStyles(string connectionType)
        => _connectorStyles.TryGetValue(connectionType, out var style) ? style : null;

    /// <summary>
    /// Shared instance with no elements or connectors, so both lookups always return null.
    /// </summary>
    public static readonly NotationStylesContext Empty = new(
        new Dictionary<int, NotationElementDTO>(),
        Array.Empty<NotationConnectorDto>());
}
