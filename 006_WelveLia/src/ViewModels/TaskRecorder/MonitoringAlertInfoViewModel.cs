/*
 * Describes one alert detail as a typed key with a count of objects; Id is read-only in the
 * Swagger schema, so clients do not supply it.
 */
using WelveLia.Domain.TaskMining.Enums;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ViewModels.TaskRecorder;


public class MonitoringAlertInfoViewModel
{
    [SwaggerSchema(ReadOnly = true)]
    public Guid Id { get; set; }

    [Required]
    public AlertInfoType InfoType { get; set; }

    [Required]
    public string AlertInfoKey { get; set; }

    [Required]
    public int AlertObjectsCount { get; set; }

}
