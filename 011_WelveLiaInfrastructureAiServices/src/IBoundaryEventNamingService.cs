/*
 * Declares async generation of start and end event names from the first or last layout node.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public interface IBoundaryEventNamingService
{
    Task<string> GenerateStartEventNameAsync(LayoutNode firstNode, CancellationToken ct);
    Task<string> GenerateEndEventNameAsync(LayoutNode lastNode, CancellationToken ct);
}
