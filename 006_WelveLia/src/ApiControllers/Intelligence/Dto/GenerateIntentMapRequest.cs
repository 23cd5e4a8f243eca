using System;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Запрос на генерацию To-Be интент-карты (Framework 2).
/// </summary>
public sealed record GenerateIntentMapRequest(
    Guid BusinessProcessId,
    string ObjectType,
    double? NoiseThreshold);
