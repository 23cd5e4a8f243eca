/*
 * Authenticates task recorders and registers new ones: an auth request yields a response model,
 * and a machine name, device id and registration model yield a TaskRecorder entity.
 */
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public interface ITaskRecorderAuthService
{
    Task<TaskRecorderAuthResponseModel> GenerateJwtToken(TaskRecorderAuthRequestModel authRequestModel);

    Task<TaskRecorder> RegisterNewRecorder(
        string machineName,
        string deviceId,
        RegisterTaskRecorderRequest registrationModel);
}
