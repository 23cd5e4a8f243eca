/*
 * Sets a project's dashboard source URL and supplies the project's Guid as its resource id.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;

public class UpdateTaskRecorderProjectDashboardUrl : IResourceRequest
{
    [Required]
    public Guid Id { get; set; }

    public string DashboardSourceUrl { get; set; }

    /// <summary>
    /// Returns Id in Guid's default hyphenated text form, for example
    /// 00000000-0000-0000-0000-000000000000.
    /// </summary>
    public string GetResourceId() => Id.ToString();
}
