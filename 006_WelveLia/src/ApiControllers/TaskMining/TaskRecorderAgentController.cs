using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MapsterMapper;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Authorize]
[Tags("Task Recorder Agent API")]
[Route("api/v1/task-recorder-agent/[action]")]
public class TaskRecorderAgentController : ControllerBase
{
    private readonly ITaskRecorderService _taskRecorderService;
    private readonly ITaskRecordSeriesService _taskRecordSeriesService;
    private readonly ITaskRecordService _taskRecordService;
    private readonly ChannelWriter<CreateUserTaskRecordRequest> _taskRecordRequestsWriter;
    private readonly ChannelWriter<List<CreateUserActivityRequest>> _userActivityRequestsWriter;
    private readonly ICacheService _cacheService;

    private readonly IMapper _mapper;

    public TaskRecorderAgentController(
        ITaskRecorderService taskRecorderService,
        ITaskRecordService taskRecordService,
        IMapper mapper,
        ITaskRecordSeriesService taskRecordSeriesService, ChannelWriter<CreateUserTaskRecordRequest> taskRecordRequestsWriter, ChannelWriter<List<CreateUserActivityRequest>> userActivityRequestsWriter, ICacheService cacheService)
    {
        _taskRecorderService = taskRecorderService;
        _taskRecordService = taskRecordService;
        _mapper = mapper;
        _taskRecordSeriesService = taskRecordSeriesService;
        _taskRecordRequestsWriter = taskRecordRequestsWriter;
        _userActivityRequestsWriter = userActivityRequestsWriter;
        _cacheService = cacheService;
    }

    [HttpGet]
    [ActionName("info")]
    public async Task<ActionResult> GetTaskRecorderInfo([FromQuery] Guid recorderId)
    {
        var recorder = await _taskRecorderService.GetRecorderInfo(recorderId);
        var mapped = _mapper.Map<TaskRecorderViewModel>(recorder);
        return Ok(mapped);
    }

    /// <summary>
    /// The template in ActionName puts the id in the path, as
    /// /api/v1/task-recorder-agent/{recorderId}/policy. The policy service is resolved per call,
    /// not held by the controller.
    /// </summary>
    [HttpGet]
    [ActionName("{recorderId}/policy")]
    public async Task<IActionResult> GetRecorderPolicy(
        [FromRoute] int recorderId,
        [FromServices] RecorderPolicyService recorderPolicyService,
        CancellationToken cancellationToken)
    {
        var recorderPolicy = await recorderPolicyService.GetRecorderPolicyByIdAsync(recorderId, cancellationToken);
        return Ok(recorderPolicy);
    }

    [HttpGet]
    [ActionName("settings")]
    public async Task<IActionResult> GetTaskRecorderSettings([FromQuery] int recorderId)
    {
        return NoContent();
    }

    /// <summary>
    /// A GET whose request object is bound from the query string.
    /// </summary>
    [HttpGet]
    [ActionName("heartbeat")]
    public async Task<ActionResult> PutRecorderHeartbeat([FromQuery] TaskRecorderHeartbeatRequest heartbeatRequest)
    {
        await _taskRecorderService.CacheRecorderHeartbeat(heartbeatRequest);
        return Ok();
    }

    /// <summary>
    /// With no route token, id is bound from the query string.
    /// </summary>
    [ProducesResponseType(typeof(List<TaskRecordSeriesViewModel>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("series")]
    public async Task<ActionResult> GetTaskRecordSeries(int id)
    {
        var taskRecordSeries = _mapper.Map<List<TaskRecordSeriesViewModel>>(await _taskRecordSeriesService.GetTaskRecordSeriesList(id));
        return Ok(taskRecordSeries);
    }

    [HttpPost]
    [ActionName("task-record")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status503ServiceUnavailable)]
    public ActionResult CreateTaskRecord([FromBody] CreateUserTaskRecordRequest taskRecord)
    {
        // Refuses only when a cached health flag exists and is false. With no cached entry, the
        // record is queued as if the database were up.
        if (_cacheService.TryGetValue<bool>("clickhouse:health:status", out var isDbHealthy) && !isDbHealthy)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { message = "База данных недоступна." });
        }

        // TryWrite never waits. It returns false when the channel cannot take the item right away,
        // and the agent gets 503 instead of a blocked request. A 202 means only that the record
        // was queued. Storage happens later, outside this request.
        if (!_taskRecordRequestsWriter.TryWrite(taskRecord))
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { message = "Очередь событий переполнена." });
        }

        return Accepted();
    }

    [HttpPost]
    [ActionName("task-record-screenshots")]
    public async Task<ActionResult> UploadTaskRecordScreenshots()
    {
        // Every uploaded file in the form is passed in one call.
        await _taskRecordService.InsertImages(HttpContext.Request.Form.Files);
        return Ok();
    }

    [HttpPost]
    [ActionName("activity-events")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status503ServiceUnavailable)]
    public ActionResult CreateActivityEvents([FromBody] List<CreateUserActivityRequest> activityEvents)
    {
        // Same rule as for task records: only a cached false refuses the batch.
        if (_cacheService.TryGetValue<bool>("clickhouse:health:status", out var isDbHealthy) && !isDbHealthy)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { message = "База данных недоступна." });
        }

        // The whole list goes in as one channel item, so an empty list is queued too. A full
        // channel rejects the entire batch.
        if (!_userActivityRequestsWriter.TryWrite(activityEvents))
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { message = "Очередь событий переполнена." });
        }

        return Accepted();
    }
}
