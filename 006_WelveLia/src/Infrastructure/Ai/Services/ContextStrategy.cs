/*
 * Four context strategies. Full is the default value because it is the first member.
 */
namespace WelveLia.Infrastructure.Ai.Services;

public enum ContextStrategy
{
    Full,
    PriorityWindow,
    Progressive,
    Chunked
}
