/*
 * Builds an agent for a process, actor and run, and exposes the agent's id and manifest.
 */
using Microsoft.Agents.AI;

namespace WelveLia.AI.Services.Intelligence.Maf;

public interface IMafAgentFactory
{
    string AgentId { get; }
    MafAgentManifest Manifest { get; }
    AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId);
}
