using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Watcher;
using Xunit;

namespace WelveLia.Tests.AI;

public class TaskWatcherTests
{
    sealed class Running : ITaskWatchStrategy
    {
        public string TaskType => "extraction";
        public Task<WatchCheckResult> CheckAsync(WatchedTask task, CancellationToken cancellationToken) => Task.FromResult(new WatchCheckResult(WatchStatus.InProgress));
    }

    [Fact]
    public async Task Due_task_still_running_is_rechecked_later_and_released()
    {
        await AiIngestionProgressTests.WithAiTables([typeof(WatchedTask)], async ai =>
        {
            var now = DateTime.UtcNow;
            ai.WatchedTasks.Add(new WatchedTask { Id = Guid.NewGuid(), TaskType = "extraction", ExternalTaskId = "1", NextCheckAt = now.AddSeconds(-1), CreatedAt = now });
            ai.WatchedTasks.Add(new WatchedTask { Id = Guid.NewGuid(), TaskType = "extraction", ExternalTaskId = "2", NextCheckAt = now.AddMinutes(1), CreatedAt = now });
            await ai.SaveChangesAsync();
            var provider = new ServiceCollection().AddSingleton(ai).AddSingleton<ITaskWatchStrategy, Running>().BuildServiceProvider();
            var watcher = new TaskWatcherService(provider.GetRequiredService<IServiceScopeFactory>(),
                Options.Create(new TaskWatcherOptions()), NullLogger<TaskWatcherService>.Instance);

            Assert.Equal(0, await watcher.CheckDueAsync(now, default));
            var first = await ai.WatchedTasks.AsNoTracking().SingleAsync(task => task.ExternalTaskId == "1");
            Assert.Equal(("active", null), (first.Status, first.ClaimedBy));
            Assert.True(Math.Abs((first.NextCheckAt - now.AddSeconds(15)).TotalMilliseconds) < 1);
        });
    }
}
