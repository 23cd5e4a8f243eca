/*
 * Carries the new AlertStatus value for an alert status change.
 */
using WelveLia.Domain.TaskMining.Enums;

namespace WelveLia.Application.DTOs.TaskRecorder;

public record AlertStatusUpdateDto(AlertStatus NewStatus);
