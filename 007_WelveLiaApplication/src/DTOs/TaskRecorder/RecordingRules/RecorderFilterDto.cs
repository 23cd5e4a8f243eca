/*
 * Filters recorders by string-keyed id–title pairs, department names and position names.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecorderFilterDto(IdTitleDto<string>[] Recorders, string[] Departments, string[] Positions);
