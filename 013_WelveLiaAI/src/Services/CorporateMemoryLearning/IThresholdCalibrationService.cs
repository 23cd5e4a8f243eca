/*
 * Contract that re-runs threshold calibration for one process, which it keys by name rather than
 * by id.
 */
namespace WelveLia.AI.Services.CorporateMemoryLearning;

public interface IThresholdCalibrationService
{
    Task RecalibrateAsync(string processName, CancellationToken cancellationToken = default);
}
