/*
 * Validates a process name from a request, returning a ProcessNameValidationResult asynchronously.
 */
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Responses.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IWorkingProgramValidationService
{
    Task<ProcessNameValidationResult> ValidateProcessNameAsync(ValidateProcessNameRequest request);
}
