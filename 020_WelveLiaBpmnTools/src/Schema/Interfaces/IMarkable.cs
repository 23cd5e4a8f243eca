/*
 * Contract for elements that expose a list of notation marker types.
 */
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Interfaces;

public interface IMarkable
{
    List<NotationElementMarkerType> Markers { get; }
}
