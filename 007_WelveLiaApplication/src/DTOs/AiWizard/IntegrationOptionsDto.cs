namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Опции интеграции карты.
/// </summary>
public sealed record IntegrationOptionsDto
{
    /// <summary>
    /// An omitted value stays true; only an explicit false turns it off.
    /// </summary>
    public bool NotifyUsers { get; init; } = true;
}
