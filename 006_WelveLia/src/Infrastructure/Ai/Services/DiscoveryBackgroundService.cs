/*
 * Hosts the discovery engine as a background service. StartAsync calls Initialize synchronously
 * before the base class launches ExecuteAsync, which hands the stopping token to RunAsync, so
 * initialization always comes before the run.
 */
namespace WelveLia.Infrastructure.Ai.Services;

using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using WelveLia.AI.Services.Discovery;

/// <summary>
/// Фоновый сервис автоматического обнаружения бизнес-процессов.
/// </summary>
internal sealed class DiscoveryBackgroundService : BackgroundService
{
    private readonly DiscoveryEngine _engine;

    public DiscoveryBackgroundService(DiscoveryEngine engine)
    {
        _engine = engine;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return _engine.RunAsync(stoppingToken);
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _engine.Initialize();
        return base.StartAsync(cancellationToken);
    }
}
