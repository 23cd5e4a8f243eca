using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.Services.Telemetry;
using Xunit;

namespace WelveLia.Tests.Server;

public class TelemetryExportTests
{
    [Fact]
    public async Task ArchiveKeepsGoodSourcesAndListsTheFailedOneInTheManifest()
    {
        using var output = new MemoryStream();
        await using (var writer = new AnalyticMetricsArchiveWriter(output, NullLogger.Instance))
        {
            await writer.WriteEntryAsync("cpu", "cpu.csv", (s, ct) => s.WriteAsync("a;b\n1;2\n"u8.ToArray(), ct), default);
            await writer.WriteEntryAsync("broken", "broken.csv", (_, _) => throw new InvalidOperationException("no data"), default);
            await writer.FinishAsync(default);
        }

        output.Position = 0;
        using var zip = new ZipArchive(output);
        Assert.Equal("a;b\n1;2\n", new StreamReader(zip.GetEntry("cpu.csv")!.Open()).ReadToEnd());
        var manifest = JsonDocument.Parse(zip.GetEntry("export_manifest.json")!.Open()).RootElement;
        var failed = Assert.Single(manifest.GetProperty("failed_sources").EnumerateArray());
        Assert.Equal("broken", failed.GetProperty("source").GetString());
        Assert.Equal("no data", failed.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CancellationIsNotRecordedAsAFailedSource()
    {
        await using var writer = new AnalyticMetricsArchiveWriter(new MemoryStream(), NullLogger.Instance);
        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            writer.WriteEntryAsync("cpu", "cpu.csv", (_, _) => throw new OperationCanceledException(), default));
        Assert.Empty(writer.Failures);
    }

    [Fact]
    public void UserPseudonymIsTheSha256OfTheGuidBytesAndTheClientId()
    {
        var user = Guid.NewGuid();
        var hasher = new MetricsUserHasher();
        var expected = Convert.ToHexString(SHA256.HashData([.. user.ToByteArray(), .. Encoding.UTF8.GetBytes("client-1")]));

        Assert.Equal(expected, hasher.Hash(user, "client-1"));
        Assert.NotEqual(hasher.Hash(user, "client-1"), hasher.Hash(user, "client-2"));
    }
}
