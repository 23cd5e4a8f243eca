/*
 * Alert as exposed to clients; Id and both timestamps are read-only in Swagger, while type and
 * status are required input.
 */
using WelveLia.Domain.TaskMining.Enums;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ViewModels.TaskRecorder;

public record MonitoringAlertViewModel
{
    [SwaggerSchema(ReadOnly = true)]
    public Guid Id { get; set; }
    [SwaggerSchema(ReadOnly = true)]
    public DateTime DetectedAt { get; set; }
    /// <summary>
    /// Nullable, so an alert may carry no resolution time.
    /// </summary>
    [SwaggerSchema(ReadOnly = true)]
    public DateTime? ResolvedAt { get; set; }

    [Required]
    public AlertType Type { get; set; }

    [Required]
    public AlertStatus Status { get; set; }

    /// <summary>
    /// Nested detail items; not initialised, so the list stays null unless assigned.
    /// </summary>
    public List<MonitoringAlertInfoViewModel> MonitoringAlertInfos { get; set; }
}
