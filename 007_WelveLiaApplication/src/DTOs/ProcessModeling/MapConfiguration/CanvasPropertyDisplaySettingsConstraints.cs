namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Holds limits for canvas property display; changing MaxPropertiesCount changes how many values
/// can be shown.
/// </summary>
public static class CanvasPropertyDisplaySettingsConstraints
{
    /// <summary>
    /// Максимальное количество отображаемых значений,
    /// еще нужно учесть, что свойство 13 <see cref="WelveLia.Domain.ProcessModeling.Repositories.MapConfiguration.CanvasPropertyDisplaySettingsRepository.TemporaryDomStructPropName"/>
    /// может перезаписать ячейку с совпадающим номером.
    /// </summary>
    public const int MaxPropertiesCount = 6;
}
