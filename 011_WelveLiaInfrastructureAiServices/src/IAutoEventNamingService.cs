/*
 * Declares an asynchronous pass that enriches auto events in a layout graph.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public interface IAutoEventNamingService
{
    Task EnrichAutoEventsAsync(LayoutGraph graph, CancellationToken ct);
}
