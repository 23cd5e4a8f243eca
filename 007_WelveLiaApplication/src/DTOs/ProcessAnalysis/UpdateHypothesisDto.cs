namespace WelveLia.Application.DTOs.ProcessAnalysis;

/// <summary>
/// Dto для обновления гипотезы
/// </summary>
public class UpdateHypothesisDto
{
    /// <summary>
    /// Название гипотезы
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Обоснование гипотезы
    /// </summary>
    public string? Justification { get; set; }

    /// <summary>
    /// Рекомендация
    /// </summary>
    public string? Recommendation { get; set; }

    /// <summary>
    /// Признак генерации ИИ
    /// </summary>
    public bool IsAI { get; set; }

    /// <summary>
    /// Признак подтверждения гипотезы
    /// </summary>
    public bool IsApproved { get; set; }

    /// <summary>
    /// Создана по запросу ChatBot
    /// </summary>
    public bool IsRequested { get; set; }
}
