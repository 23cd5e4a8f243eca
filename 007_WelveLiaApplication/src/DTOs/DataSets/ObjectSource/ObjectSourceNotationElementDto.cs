using System.Text.Json.Serialization;


namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

/// <summary>
/// One notation element (within a notation) eligible for the ObjectSource.
/// <c>NotActualReason == null &amp;&amp; HasInstances == true</c> is an available notation-element source.
/// </summary>
public sealed record ObjectSourceNotationElementDto(
    int NotationId,
    string NotationName,
    int NotationElementId,
    string NotationElementName,
    string NotationElementDisplayName,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] ObjectSourcePairNotActualReason? NotActualReason,
    bool HasInstances)
{
    /// <summary>
    /// Checks only NotActualReason. An actual element may still have no instances, so an available
    /// source also needs HasInstances, as the summary states.
    /// </summary>
    public bool IsActual => NotActualReason is null;
}
