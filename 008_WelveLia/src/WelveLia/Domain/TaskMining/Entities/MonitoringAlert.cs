/*
 * Represents an alert with a required category, a type and a status. Its Guid is assigned at
 * construction and has no setter, DetectedAt is set only at initialization, and ResolvedAt is
 * nullable. The linked info list is left out of JSON output.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using WelveLia.Domain.TaskMining.Enums;

namespace WelveLia.Domain.TaskMining.Entities;

public class MonitoringAlert
{
    [Key]
    public Guid Id { get; } = Guid.NewGuid();
    public DateTime DetectedAt { get; init; }
    
    public DateTime? ResolvedAt { get; set; }
    
    public AlertType Type { get; set; }
    public AlertStatus Status { get; set; }
    public required AlertCategory Category { get; set; }

    [JsonIgnore]
    public List<MonitoringAlertInfo>? MonitoringAlertInfos { get; set; }
}
