using CommunityToolkit.Mvvm.Messaging;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Services;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Services;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Shared.Models;
using TaskRecorder.Tests.RecorderCore;
using Xunit;

namespace TaskRecorder.Tests.Desktop;

/// <summary>
/// The recorder's start against a listener on 127.0.0.1 that answers as the server's agent actions do.
/// </summary>
[Collection("Locator")]
public class GlobalRecorderTests : IDisposable
{
    private readonly List<object> _messages = [];

    private GlobalRecorder Recorder(TestServer server)
    {
        var messenger = new StrongReferenceMessenger();
        messenger.Register<RecorderLicenseChangedMessage>(this, (_, m) => _messages.Add(m.Value));
        messenger.Register<RecorderNetworkStatusChangedMessage>(this, (_, m) => _messages.Add(m.Value));
        messenger.Register<TaskRecordSeriesUpdateMessage>(this, (_, m) => _messages.Add(m.Value.Series.Single().Title));
        Locator.CurrentMutable.RegisterConstant<IMessenger>(messenger);
        Locator.CurrentMutable.RegisterConstant<ITaskRecorderConnection>(new TaskRecorderConnection());
        Locator.CurrentMutable.RegisterConstant<ITaskSeriesRepository>(new TaskSeriesRepository());
        Locator.CurrentMutable.RegisterConstant<ISignalRService>(new SignalRServiceLocalVersion());
        return new GlobalRecorder();
    }

    public void Dispose()
    {
        Locator.CurrentMutable.UnregisterCurrent<ISignalRService>();
        Locator.CurrentMutable.UnregisterCurrent<ITaskSeriesRepository>();
        Locator.CurrentMutable.UnregisterCurrent<ITaskRecorderConnection>();
        Locator.CurrentMutable.UnregisterCurrent<IMessenger>();
    }

    [Theory]
    [InlineData(LicensedMode.Activated | LicensedMode.LightRecorderLicensed | LicensedMode.LightRecorderEnabled, LicenseState.NotInitialized)]
    [InlineData(LicensedMode.LightRecorderLicensed | LicensedMode.LightRecorderEnabled, LicenseState.WaitActivation)]
    [InlineData(LicensedMode.Activated | LicensedMode.DarkRecorderLicensed, LicenseState.OnlyDarkLicense)]
    [InlineData(LicensedMode.Activated | LicensedMode.LightRecorderLicensed, LicenseState.LicenseDeactivated)]
    public async Task StartRegistersAuthorizesAndSendsTheLicenseState(LicensedMode mode, LicenseState state)
    {
        var calls = new List<string>();
        using var server = new TestServer(async context =>
        {
            var action = context.Request.Url!.AbsolutePath.Split('/').Last();
            lock (calls) calls.Add(action + " " + context.Request.Headers["Authorization"]);
            await TestServer.Reply(context, 200, action switch
            {
                "register" => $"{{\"id\":7,\"guidIdentifier\":\"{Guid.Empty}\",\"licensedMode\":{(int)mode}}}",
                "authorize" => "{\"token\":\"t1\"}",
                _ => "[{\"id\":1,\"title\":\"From server\"}]"
            });
        });
        var recorder = Recorder(server);

        await recorder.InitializeRecorderAsync();

        Assert.Equal(7, recorder.TaskRecorderUnit!.Id);
        var loads = state == LicenseState.NotInitialized;
        Assert.Equal(loads ? new object[] { true, state, "From server" } : [true, state], _messages);
        Assert.Equal(loads ? ["register ", "authorize ", "series Bearer t1"] : ["register ", "authorize "], calls);
    }

    [Fact]
    public async Task StartWithAFailingServerReportsConnectionError()
    {
        using var server = new TestServer(context => TestServer.Reply(context, 500));
        var recorder = Recorder(server);

        await recorder.InitializeRecorderAsync();

        Assert.Null(recorder.TaskRecorderUnit);
        Assert.Equal([false, LicenseState.ConnectionError], _messages);
    }

    [Fact]
    public async Task PauseTogglesOnlyWhileRecording()
    {
        using var server = new TestServer(context => TestServer.Reply(context, 200));
        var recorder = Recorder(server);

        await recorder.PauseTaskRecord();
        Assert.False(recorder.IsTaskRecordPaused);
        await recorder.StartTaskRecord(3, Guid.NewGuid());
        await recorder.PauseTaskRecord();
        Assert.True(recorder.IsTaskRecordPaused);
        await recorder.PauseTaskRecord();
        Assert.False(recorder.IsTaskRecordPaused);
        await recorder.PauseTaskRecord();
        await recorder.StopTaskRecord();
        Assert.False(recorder.IsTaskRecordPaused);
        Assert.Null(recorder.RecordingSeriesId);
    }
}
