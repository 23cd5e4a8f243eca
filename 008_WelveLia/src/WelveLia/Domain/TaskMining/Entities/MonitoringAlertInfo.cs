/*
 * Describes one alert detail, with an info type, an optional key and a count of affected objects,
 * and lists the alerts it belongs to.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.TaskMining.Enums;

namespace WelveLia.Domain.TaskMining.Entities;

public class MonitoringAlertInfo
{
    [Key]
    public Guid Id { get; set; }
    public AlertInfoType InfoType { get; set; }
    public string? AlertInfoKey { get; set; }
    public int AlertObjectsCount { get; set; }
    public List<MonitoringAlert>? MonitoringAlerts { get; set;  }
}
