/*
 * Gateway kinds in the process IR: exclusive, parallel and inclusive, as in BPMN.
 */
namespace WelveLia.Infrastructure.Ai.Models.IR;

public enum GatewayKind
{
    Exclusive,
    Parallel,
    Inclusive
}
