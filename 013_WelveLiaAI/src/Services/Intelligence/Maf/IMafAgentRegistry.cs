/*
 * Looks up agent factories by id (may return null) or lists all of them.
 */
namespace WelveLia.AI.Services.Intelligence.Maf;

public interface IMafAgentRegistry
{
    IMafAgentFactory? GetById(string agentId);
    IReadOnlyList<IMafAgentFactory> GetAll();
}
