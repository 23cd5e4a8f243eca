using System;

namespace WelveLia.ApiControllers.Intelligence.Dto;

// ==================== Conformance API ====================

/// <summary>
/// Запуск сравнительного анализа To-Be (Framework 2).
/// </summary>
public sealed record ConformanceRunRequest(
    Guid BusinessProcessId,
    DateTime? FromUtc,
    DateTime? ToUtc,
    string? PeriodScope = null);
