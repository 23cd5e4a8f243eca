using Microsoft.Extensions.AI;
using WelveLia.AI.Models.ModelCalibration;

namespace WelveLia.AI.Services.ModelCalibration;

/// <summary>
/// Service for model calibration: one run per onboarded model, not per request.
/// </summary>
public interface IModelCalibrationService
{
    /// <summary>
    /// Calibrates the model behind the given endpoint using its chat client.
    /// </summary>
    Task<CalibrationResult> CalibrateAsync(
        string endpointId,
        IChatClient chatClient,
        CancellationToken cancellationToken = default);
}
