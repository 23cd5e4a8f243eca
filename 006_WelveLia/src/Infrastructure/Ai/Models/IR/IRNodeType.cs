/*
 * Node kinds in the process IR: steps, gateways, and start, end and intermediate events.
 */
namespace WelveLia.Infrastructure.Ai.Models.IR;

public enum IRNodeType
{
    Step,
    Gateway,
    StartEvent,
    EndEvent,
    IntermediateEvent
}
