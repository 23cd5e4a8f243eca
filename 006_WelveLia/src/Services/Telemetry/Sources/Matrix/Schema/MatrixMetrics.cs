using System.Text.Json.Serialization;

namespace WelveLia.Services.Telemetry.Sources.Matrix.Schema;

/// <summary>
/// Telemetry metrics for a matrix configuration/template.
/// </summary>
public readonly struct MatrixInstanceMetrics {
    /// <summary>Row axis is present.</summary>
    public required bool HasRowAxis { get; init; }

    /// <summary>Metrics of the row axis. Null when <see cref="HasRowAxis"/> is false.</summary>
    public MatrixAxisMetrics? Row { get; init; }

    /// <summary>Metrics of the column axis.</summary>
    public required MatrixAxisMetrics Column { get; init; }

    /// <summary>Metrics of the cell axis.</summary>
    public required MatrixAxisMetrics Cell { get; init; }

    /// <summary>
    /// The element type is a non-nullable struct, so the array never holds null entries.
    /// </summary>
    public required MatrixAxisMetrics[] AdditionalProperties { get; init; }
}

/// <summary>
/// Telemetry metrics for a single matrix axis.
/// </summary>
public readonly struct MatrixAxisMetrics {
    /// <summary>System property is configured.</summary>
    public required bool IsSystemProperty { get; init; }

    /// <summary>Data type of the referenced property template. Null for system-property axes.</summary>
    public string DataType { get; init; }
}

/// <summary>
/// Telemetry metrics for all matrices, keyed by matrix id.
/// </summary>
public readonly struct MatrixMetrics {
    /// <summary>
    /// The Guid keys become JSON property names. The values follow the source's snake_case naming
    /// and null-omission options.
    /// </summary>
    public required Dictionary<Guid, MatrixInstanceMetrics> Matrices { get; init; }
}
