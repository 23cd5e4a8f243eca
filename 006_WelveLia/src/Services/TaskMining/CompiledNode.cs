using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Services.TaskMining;

/// <summary>
///     <para>Compiled node shape consumed by
///     <see cref="CompiledMapWriter"/>.</para>
/// </summary>
public record CompiledNode(
    Guid   Id,
    string Type,
    string Label,
    double X,
    double Y,
    double Width,
    double Height,
    string FillColor,
    string BorderColor,
    string TextColor,
    int?   FontSize,
    bool?  BorderDashed);

/// <summary>
///     <para>Connector counterpart of <see cref="CompiledNode"/>.
///     Carries its <see cref="ConnectorWaypoint"/> values as a typed list.</para>
/// </summary>
public record CompiledConnector(
    Guid                                  Id,
    Guid                                  FromNodeId,
    Guid                                  ToNodeId,
    string                                SourceHandle,
    string                                TargetHandle,
    IReadOnlyList<ConnectorWaypoint>      Waypoints);
