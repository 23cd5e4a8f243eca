namespace WelveLia.Application.DTOs.ProcessAnalysis;

/// <summary>
/// Dto гипотезы
/// </summary>
public class HypothesisDto
{
    /// <summary>
    /// Id гипотезы
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Название гипотезы
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Обоснование
    /// </summary>
    public string? Justification { get; set; }

    /// <summary>
    /// Рекомендация
    /// </summary>
    public string? Recommendation { get; set; }

    /// <summary>
    /// Признак подтверждения гипотезы
    /// </summary>
    public bool? IsApproved { get; set; }

    /// <summary>
    /// Признак генерации ИИ
    /// </summary>
    public bool IsAI { get; set; }

    /// <summary>
    /// Id создателя гипотезы
    /// </summary>
    public Guid CreatedBy { get; set; }

    /// <summary>
    /// Дата и время создания гипотезы
    /// </summary>
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Id пользователя который произвел последние изменения
    /// </summary>
    public Guid LastModifiedBy { get; set; }

    /// <summary>
    /// Дата и время последних изменений
    /// </summary>
    public DateTime? LastModifiedOn { get; set; }
}
