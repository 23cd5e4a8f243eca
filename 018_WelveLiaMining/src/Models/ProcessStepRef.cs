/*
 * Names a process step and gives the node id of that step.
 */
namespace WelveLia.Mining.Models;

public sealed record ProcessStepRef(string Name, Guid NodeId);
