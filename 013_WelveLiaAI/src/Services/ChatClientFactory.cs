/*
 * Supplies an IChatClient by wrapping the registered IAiServiceFactory in a DeferredChatClient; a
 * missing registration makes resolution throw.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace WelveLia.AI.Services;

public static class ChatClientFactory
{
    public static IChatClient Create(IServiceProvider serviceProvider)
    {
        var aiServiceFactory = serviceProvider.GetRequiredService<IAiServiceFactory>();
        return new DeferredChatClient(aiServiceFactory);
    }
}
