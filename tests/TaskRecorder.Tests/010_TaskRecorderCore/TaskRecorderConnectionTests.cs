using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.Requests;
using TaskRecorder.Shared.Models.ViewModels;
using Xunit;

namespace TaskRecorder.Tests.RecorderCore;

/// <summary>
/// The listener answers as the server's task-recorder-agent actions do: register and authorize are
/// open, the rest want the bearer token that authorize gave.
/// </summary>
[Collection("Locator")]
public sealed class TaskRecorderConnectionTests : IDisposable
{
    private const string Api = "/api/v1/task-recorder-agent/";
    private static readonly Guid RecorderGuid = Guid.Parse("6c1a4c1e-2f51-4a43-9d2e-5b9f0c3f7a10");
    private readonly ConcurrentDictionary<string, (string Url, string Body, string? ContentType)> _requests = new();
    private readonly TestServer _server;
    private bool _seriesFail;

    public TaskRecorderConnectionTests() => _server = new TestServer(Answer);

    public void Dispose() => _server.Dispose();

    private async Task Answer(HttpListenerContext c)
    {
        var action = c.Request.Url!.AbsolutePath[Api.Length..];
        var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
        _requests[c.Request.HttpMethod + " " + action] = (c.Request.Url.PathAndQuery, body, c.Request.ContentType);
        var recorder = $"{{\"id\":7,\"guidIdentifier\":\"{RecorderGuid}\",\"name\":\"PC1\",\"licensedMode\":3}}";
        if (action is not ("register" or "authorize" or "test-heartbeat") && c.Request.Headers["Authorization"] != "Bearer jwt-1")
        {
            await TestServer.Reply(c, 401);
            return;
        }

        await (action switch
        {
            "register" or "info" => TestServer.Reply(c, 200, recorder),
            "authorize" => TestServer.Reply(c, 200, "{\"token\":\"jwt-1\",\"secretKey\":\"sec\"}"),
            "test-heartbeat" => TestServer.Reply(c, 200, "{\"testConnection\":true}"),
            "7/policy" => TestServer.Reply(c, 200, "{\"version\":2,\"recorderSettings\":{\"requiringAdminRightsForExit\":true,\"showNotification\":false,\"usingWebExtension\":true,\"usingSapProvider\":false},\"restrictions\":{}}"),
            "settings" => TestServer.Reply(c, 204),
            "series" when _seriesFail => TestServer.Reply(c, 500),
            "series" => TestServer.Reply(c, 200, "[{\"id\":1,\"index\":0,\"title\":\"Invoices\",\"autorMail\":\"a@b.c\",\"seriesCount\":3,\"seriesRecordsCount\":1}]"),
            "task-record" => TestServer.Reply(c, 202),
            "activity-events" => TestServer.Reply(c, 503, "{\"message\":\"queue full\"}"),
            _ => TestServer.Reply(c, 200)
        });
    }

    private static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement;

    [Fact]
    public async Task RegistersAuthorizesAndReadsWithTheToken()
    {
        var connection = new TaskRecorderConnection();

        Assert.Contains("{\"testConnection\":true}", await connection.TestConnection(_server.Url + "/"));
        await Assert.ThrowsAsync<HttpRequestException>(() => connection.GetTaskRecorderInfo(RecorderGuid));

        var unit = await connection.RegisterTaskRecorder(new RegisterRequestModel("PC 1", "Europe/Berlin", "dev-1"));
        Assert.Equal((7, RecorderGuid, true), (unit.Id, unit.GuidIdentifier, unit.IsActivated));
        var register = _requests["POST register"];
        Assert.Equal(Api + "register?machineName=PC%201&deviceId=dev-1", register.Url);
        Assert.Equal("Europe/Berlin", Json(register.Body).GetProperty("TimeZoneId").GetString());

        var auth = await connection.Authorize(new AuthRequestModel(RecorderGuid.ToString(), "sec"));
        Assert.Equal("jwt-1", auth.Token);
        Assert.Equal(RecorderGuid, Json(_requests["POST authorize"].Body).GetProperty("GuidIdentifier").GetGuid());

        Assert.Equal("PC1", (await connection.GetTaskRecorderInfo(RecorderGuid)).Name);
        Assert.Equal(Api + "info?recorderId=" + RecorderGuid, _requests["GET info"].Url);
        var policy = await connection.GetRecorderPolicy(7);
        Assert.True(policy.RecorderSettings.RequiringAdminRightsForExit);
        Assert.Null(await connection.GetTaskRecorderSettings(7));
        var series = Assert.Single(await connection.GetTaskRecordSeries(7));
        Assert.Equal(("Invoices", 3), (series.Title, series.SeriesCount));
        Assert.Equal(Api + "series?id=7", _requests["GET series"].Url);
    }

    [Fact]
    public async Task UploadsGoWhereTheServerTakesThem()
    {
        var connection = new TaskRecorderConnection();
        await connection.Authorize(new AuthRequestModel(RecorderGuid.ToString()));

        await connection.SendHeartbeat(new HeartbeatRequest { RecorderGuid = RecorderGuid, RecorderVersion = "1.2", TimeZoneId = "UTC" });
        Assert.Equal(Api + $"heartbeat?RecorderGuid={RecorderGuid}&RecorderVersion=1.2&TimeZoneId=UTC", _requests["GET heartbeat"].Url);

        var sync = Guid.NewGuid();
        await connection.SendTaskRecord(new TaskRecord { TaskRecordSeriesId = 1, RecorderId = 7, SynchronisationId = sync });
        var record = Json(_requests["POST task-record"].Body);
        Assert.Equal((1, sync), (record.GetProperty("TaskRecordSeriesId").GetInt32(), record.GetProperty("SynchronisationId").GetGuid()));

        var shot = Guid.NewGuid();
        await connection.SendScreenshots(new Dictionary<Guid, byte[]> { [shot] = [1, 2, 3] });
        var form = _requests["POST task-record-screenshots"];
        Assert.StartsWith("multipart/form-data", form.ContentType);
        Assert.Contains($"name={shot}", form.Body);

        // A full queue answers 503, which the caller gets as an error.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            connection.SendActivityEvents([new ActivityEvent { ProcessName = "excel", ClickCount = 2 }]));
        Assert.Equal("excel", Json(_requests["POST activity-events"].Body)[0].GetProperty("ProcessName").GetString());
    }

    [Fact]
    public async Task SeriesRepositoryPublishesTheListOrReportsTheRecorderMissing()
    {
        var messenger = new StrongReferenceMessenger();
        Locator.CurrentMutable.RegisterConstant<IMessenger>(messenger);
        var connection = new TaskRecorderConnection();
        await connection.Authorize(new AuthRequestModel(RecorderGuid.ToString()));
        Locator.CurrentMutable.RegisterConstant<ITaskRecorderConnection>(connection);
        SeriesUpdate? update = null;
        LicenseState? license = null;
        messenger.Register<TaskRecordSeriesUpdateMessage>(this, (_, m) => update = m.Value);
        messenger.Register<RecorderLicenseChangedMessage>(this, (_, m) => license = m.Value);
        var repository = new TaskSeriesRepository();

        await repository.LoadTaskSeriesList(7);
        Assert.Equal("Invoices", repository.GetTaskSeriesById(1).Title);
        Assert.Same(repository.GetTaskSeriesList(), update!.Series);
        Assert.False(update.ShowNotification);

        _seriesFail = true;
        await repository.LoadTaskSeriesList(7);
        Assert.Empty(repository.GetTaskSeriesList());
        Assert.Equal(LicenseState.NotExist, license);
    }
}
