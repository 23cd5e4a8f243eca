using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.ChatAttachments;
using Xunit;

namespace WelveLia.Tests.AI;

public class ChatAttachmentCleanupTests
{
    public class Storage : DispatchProxy
    {
        public static readonly List<string> Deleted = [];
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == "ExistsAsync") return Task.FromResult(true);
            if (method.Name == "DeleteAsync") { Deleted.Add((string)args![0]!); return Task.CompletedTask; }
            throw new NotSupportedException(method.Name);
        }
    }

    [Fact]
    public async Task Cleanup_removes_only_attachments_past_their_status_ttl()
    {
        await AiIngestionProgressTests.WithAiTables([typeof(ChatAttachment), typeof(IngestionJob), typeof(WelveLia.AI.Models.Operator.OperatorConnection)], async ai =>
        {
            ChatAttachment Row(ChatAttachmentStatus status, string path) => new()
            {
                SessionId = Guid.NewGuid(), OwnerUserId = Guid.NewGuid(), FileName = "a.csv", ContentType = "text/csv",
                StoragePath = path, Status = status, ExpiresAt = DateTime.UtcNow.AddDays(7),
            };
            ai.ChatAttachments.AddRange(Row(ChatAttachmentStatus.Pending, "p.bin"), Row(ChatAttachmentStatus.Consumed, "c.bin"));
            await ai.SaveChangesAsync();

            var provider = new ServiceCollection().AddSingleton(ai)
                .AddSingleton(DispatchProxy.Create<IChatAttachmentStorage, Storage>()).BuildServiceProvider();
            var service = new ChatAttachmentCleanupHostedService(provider.GetRequiredService<IServiceScopeFactory>(),
                Options.Create(new ChatAttachmentOptions()), NullLogger<ChatAttachmentCleanupHostedService>.Instance);

            // 25 hours on, the pending one (24 h) is past its TTL, the consumed one (7 days) is not.
            Assert.Equal(1, await service.CleanupAsync(DateTime.UtcNow.AddHours(25), default));
            Assert.Equal(["p.bin"], Storage.Deleted);
            Assert.Equal("c.bin", (await ai.ChatAttachments.AsNoTracking().SingleAsync()).StoragePath);
        });
    }
}
