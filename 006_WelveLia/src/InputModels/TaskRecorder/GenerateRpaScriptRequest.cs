/*
 * Picks a recorded log by LogId, and optionally a project log, for script generation with an
 * optional delay and an output file name.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class GenerateRpaScriptRequest
{
    [Required]
    public int LogId { get; set; }

    public Guid? ProjectLogId { get; set; }

    public bool AddDelay { get; set; }

    public string FileName { get; set; }
}
