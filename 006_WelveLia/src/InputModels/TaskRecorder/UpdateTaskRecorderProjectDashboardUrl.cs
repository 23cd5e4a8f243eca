namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class UpdateTaskRecorderProjectDashboardUrl
{
    [Required]
    public Guid Id { get; set; }

    /// <summary>
    /// No attribute, so null or empty passes validation.
    /// </summary>
    public string DashboardSourceUrl { get; set; }
}
