using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Services.Mcp;
using WelveLia.AI.Services.Operator;
using Xunit;

namespace WelveLia.Tests.AI;

public class OperatorHealthCheckTests
{
    /// <summary>Operator that answers only the connection named "up".</summary>
    public class Mcp : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            ((OperatorConnection)args![0]!).Name == "up"
                ? Task.FromResult<IReadOnlyList<DataSourceInfo>>([])
                : Task.FromException<IReadOnlyList<DataSourceInfo>>(new HttpRequestException("down"));
    }

    [Fact]
    public async Task Active_connections_are_marked_healthy_or_error()
    {
        await AiIngestionProgressTests.WithAiTables([typeof(OperatorConnection)], async ai =>
        {
            ai.OperatorConnections.AddRange(new OperatorConnection { Name = "up", IsActive = true },
                new OperatorConnection { Name = "down", IsActive = true }, new OperatorConnection { Name = "off" });
            await ai.SaveChangesAsync();
            var provider = new ServiceCollection().AddSingleton(ai)
                .AddSingleton(DispatchProxy.Create<IMcpOperatorService, Mcp>()).BuildServiceProvider();

            await new OperatorHealthCheckService(provider.GetRequiredService<IServiceScopeFactory>(), NullLogger<OperatorHealthCheckService>.Instance).CheckAllAsync(default);

            var states = await ai.OperatorConnections.AsNoTracking().ToDictionaryAsync(c => c.Name, c => (c.HealthStatus, c.LastHealthCheck.HasValue));
            Assert.Equal(("healthy", true), states["up"]);
            Assert.Equal(("error", true), states["down"]);
            Assert.Equal((null, false), states["off"]);
        });
    }
}
