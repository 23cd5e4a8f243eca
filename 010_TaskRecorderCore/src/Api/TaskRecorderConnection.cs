using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Splat;
using TaskRecorder.Core.Services;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.RecordingRules;
using TaskRecorder.Shared.Models.Requests;
using TaskRecorder.Shared.Models.ViewModels;

namespace TaskRecorder.Core.Api;

/// <summary>
/// Calls go to the configured instance URL. A reply that is not 2xx throws HttpRequestException.
/// </summary>
public class TaskRecorderConnection : ITaskRecorderConnection
{
    private const string ApiPath = "/api/v1/task-recorder-agent/";
    private readonly IConfigurationService _configurationService = Locator.Current.GetService<IConfigurationService>()!;
    private readonly HttpClient _httpClient = new();
    private string? _token;

    public Task<string> TestConnection(string url) =>
        _httpClient.GetStringAsync(url.TrimEnd('/') + ApiPath + "test-heartbeat");

    public Task<TaskRecorderUnit> RegisterTaskRecorder(RegisterRequestModel request) =>
        SendAsync<TaskRecorderUnit>(HttpMethod.Post, "register?machineName=" + Escape(request.MachineName)
            + (request.DeviceId is null ? "" : "&deviceId=" + Escape(request.DeviceId)), Json(request));

    public async Task<AuthResponseModel> Authorize(AuthRequestModel request)
    {
        var response = await SendAsync<AuthResponseModel>(HttpMethod.Post, "authorize", Json(request));
        _token = response.Token;
        return response;
    }

    public Task<TaskRecorderUnit> GetTaskRecorderInfo(Guid recorderId) =>
        SendAsync<TaskRecorderUnit>(HttpMethod.Get, $"info?recorderId={recorderId}");

    public Task<RecorderPolicy> GetRecorderPolicy(int recorderId) =>
        SendAsync<RecorderPolicy>(HttpMethod.Get, $"{recorderId}/policy");

    public Task<TaskRecorderSettings?> GetTaskRecorderSettings(int recorderId) =>
        SendAsync<TaskRecorderSettings?>(HttpMethod.Get, $"settings?recorderId={recorderId}");

    public Task SendHeartbeat(HeartbeatRequest request) =>
        SendAsync<object>(HttpMethod.Get, $"heartbeat?RecorderGuid={request.RecorderGuid}&RecorderVersion="
            + Escape(request.RecorderVersion) + "&TimeZoneId=" + Escape(request.TimeZoneId));

    public Task<List<TaskRecordSeries>> GetTaskRecordSeries(int recorderId) =>
        SendAsync<List<TaskRecordSeries>>(HttpMethod.Get, $"series?id={recorderId}");

    public Task SendTaskRecord(TaskRecord taskRecord) =>
        SendAsync<object>(HttpMethod.Post, "task-record", Json(taskRecord));

    public Task SendScreenshots(IReadOnlyDictionary<Guid, byte[]> screenshots)
    {
        var form = new MultipartFormDataContent();
        foreach (var (id, bytes) in screenshots)
        {
            // The server keeps only files whose form name is a Guid, and takes it as the id.
            form.Add(new ByteArrayContent(bytes), id.ToString(), id + ".png");
        }

        return SendAsync<object>(HttpMethod.Post, "task-record-screenshots", form);
    }

    public Task SendActivityEvents(List<ActivityEvent> activityEvents) =>
        SendAsync<object>(HttpMethod.Post, "activity-events", Json(activityEvents));

    private async Task<T> SendAsync<T>(HttpMethod method, string action, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, _configurationService.InstanceUrl.TrimEnd('/') + ApiPath + action)
            { Content = content };
        if (_token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        return string.IsNullOrEmpty(body) ? default! : JsonConvert.DeserializeObject<T>(body)!;
    }

    private static StringContent Json(object value) =>
        new(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

    private static string Escape(string? value) => Uri.EscapeDataString(value ?? "");
}
