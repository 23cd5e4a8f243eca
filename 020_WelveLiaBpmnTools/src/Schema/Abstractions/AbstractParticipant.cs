/*
 * Empty base type, with no members, for participant elements.
 */
namespace WelveLia.BpmnTools.Schema.Abstractions;

public abstract class AbstractParticipant
{
}
