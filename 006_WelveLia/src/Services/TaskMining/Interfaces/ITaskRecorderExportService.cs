/*
 * Builds exports from task recorder data. Three project-to-map exports (direct, algorithmic,
 * compiled BPMN) return a CompiledMap or null. DAS, RPA scripts, logs and event logs are returned
 * as byte arrays. It also supplies completed export node data and an event-log process count.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskRecorderExportService
{
    /// <summary>
    /// The three map exports share one signature, and each may return null instead of a map.
    /// </summary>
    Task<CompiledMap?> ExportDirectProject(TaskRecorderProjectExportParametersModel parametersModel, UserDto user,
        bool isPreviewMode = false, CancellationToken ctx = default);

    Task<CompiledMap?> ExportAlgorithmicProject(TaskRecorderProjectExportParametersModel parametersModel,
        UserDto user, bool isPreviewMode = false, CancellationToken ctx = default);

    Task<CompiledMap?> ExportCompiledBpmn(TaskRecorderProjectExportParametersModel parametersModel, UserDto user,
        bool isPreviewMode = false, CancellationToken ctx = default);

    Task<byte[]> ExportDas(ExportDasDto dto, CancellationToken cancellationToken);
    Task<byte[]> GenerateTaskRecordRpaScript(GenerateRpaScriptRequest scriptRequest);

    Task<List<MapDto>> GetCompletedExportNodesData(Guid projectId, UserDto userDto, CancellationToken ct);
    
    Task<byte[]> ExportLogs(Guid logId, ExportLogsType exportType, ExportLogsFormat exportFormat);
    
    Task<byte[]> ExportEventLog(ExportEventLogRequestDto requestDto);
    
    /// <summary>
    /// Takes the same request type as ExportEventLog, so the count and the export can come from one
    /// request object.
    /// </summary>
    Task<int> CountEventLogProcesses(ExportEventLogRequestDto requestDto);
}
