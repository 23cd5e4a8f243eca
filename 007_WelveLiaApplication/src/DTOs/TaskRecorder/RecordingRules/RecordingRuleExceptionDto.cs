/*
 * Wraps a single policy filter as one entry in a prohibition's exception list.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecordingRuleExceptionDto(PolicyFilter ExceptionFilter);
