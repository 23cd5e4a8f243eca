/*
 * A discovery module names the signal types it reacts to and the ones it produces, and it maps one
 * Signal plus the shared DiscoveryContext to a list of new signals.
 */
namespace WelveLia.AI.Services.Discovery;

public interface IDiscoveryModule
{
    string Name { get; }
    string Purpose { get; }
    IReadOnlyList<string> ReactsTo { get; }
    IReadOnlyList<string> Produces { get; }
    Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken);
}
