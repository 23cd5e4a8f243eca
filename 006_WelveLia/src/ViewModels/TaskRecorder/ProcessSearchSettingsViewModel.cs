/*
 * Settings wrapper that holds a single UserEventMaskDto, the five-flag event mask, and nothing
 * else.
 */
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskMining.Enums;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ViewModels.TaskRecorder;

public class ProcessSearchSettingsViewModel
{
    public UserEventMaskDto EventMaskSetting { get; set; }
}
