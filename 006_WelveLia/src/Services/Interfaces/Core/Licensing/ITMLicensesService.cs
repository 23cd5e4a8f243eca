using Hangfire;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.ViewModels.License;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.Interfaces.Core.Licensing;

/// <summary>
/// DeactivateRecorders clears both light and dark licences unless one of its flags is set to false.
/// </summary>
public interface ITMLicensesService
{
    /// <summary>
    /// Hangfire's Queue attribute routes jobs created from this method to the task-mining queue. A
    /// server must listen on that queue, or these jobs wait unprocessed.
    /// </summary>
    [Queue("task-mining")]
    Task UpdateRecordersActivation();

    /// <summary>
    /// Retrieves all monitor licenses with optional filtering by recorder ID and availability status.
    /// </summary>
    Task<List<MonitorLicense>> GetMonitorLicenses(bool onlyAvailable = false, int? recorderId = null);

    /// <summary>
    /// Retrieves a list of recorders along with their associated licenses.
    /// </summary>
    Task<List<RecorderWithLicenseViewModel>> GetAllMonitorsWithLicenses();

    /// <summary>
    /// Retrieves monitor license usage grouped by types.
    /// </summary>
    Task<List<MonitorLicenseUsageViewModel>> GetMonitorLicenseUsageByTypes();

    /// <summary>
    /// Gets monitor license activation history records.
    /// </summary>
    Task<LicenseActivationHistoryDetailed[]> GetMonitorLicenseActivationHistoryRecords();

    /// <summary>
    /// Activates recorders
    /// </summary>
    Task<Dictionary<int, TaskRecorder>> ActivateRecorders(ActivateRecorderModel model);

    /// <summary>
    /// Deactivates recorders
    /// </summary>
    Task<Dictionary<int, TaskRecorder>> DeactivateRecorders(IEnumerable<int> recorderIds, bool lightLicenseDeactivate = true, bool darkLicenseDeactivate = true);

    /// <summary>
    /// Returns whether there is at least one active dark license.
    /// </summary>
    Task<bool> HasActiveDarkLicenses();
}
