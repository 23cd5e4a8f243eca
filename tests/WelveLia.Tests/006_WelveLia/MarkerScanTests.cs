using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Common;
using Xunit;

namespace WelveLia.Tests.Server;

public interface IScanProbe : IScopedService;
public class ScanProbe : IScanProbe;
public interface ITransientProbe : ITransientService;
public class TransientProbe : ITransientProbe;
public interface IUnmarkedProbe;
public class MarkedOnlyOnClass : IUnmarkedProbe, IScopedService;

public class MarkerScanTests
{
    [Fact]
    public void MarkedInterfacesAreRegisteredWithTheirLifetime()
    {
        var services = new ServiceCollection().AddServices();

        Assert.Contains(services, d => d.ServiceType == typeof(IScanProbe) && d.ImplementationType == typeof(ScanProbe) && d.Lifetime == ServiceLifetime.Scoped);
        Assert.Contains(services, d => d.ServiceType == typeof(ITransientProbe) && d.ImplementationType == typeof(TransientProbe) && d.Lifetime == ServiceLifetime.Transient);
    }

    [Fact]
    public void ClassWhoseFirstInterfaceIsUnmarkedIsSkipped()
    {
        var services = new ServiceCollection().AddServices();

        Assert.DoesNotContain(services, d => d.ImplementationType == typeof(MarkedOnlyOnClass));
    }
}
