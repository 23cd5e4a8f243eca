namespace WelveLia.AI.Models.ModelCalibration;

/// <summary>
/// Результат прохождения калибровочных проб (Model Calibration Probes).
/// </summary>
/// <param name="Tier">Присвоенный уровень компетенций модели.</param>
/// <param name="TotalScore">Суммарный балл по всем пробам.</param>
/// <param name="ProbeScores">Баллы за каждую пробу по отдельности.</param>
/// <param name="PklVersion">Версия каталога знаний (Process Knowledge Library).</param>
public sealed record CalibrationResult(
    PmKnowledgeTier Tier, 
    int TotalScore, 
    int[] ProbeScores, 
    int PklVersion
);
