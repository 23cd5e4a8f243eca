namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Элемент отображаемых свойств (один шаблон свойства на холсте).
/// </summary>
/// <param name="PropertyTemplateId">Идентификатор шаблона свойства (ПВФ).</param>
/// <param name="Color">Цвет в формате #RRGGBB. Обязательно при включении отображения.</param>
/// <param name="SortOrder">Порядок сортировки (0..5).</param>
public record CanvasPropertyDisplayItemDto(
  int PropertyTemplateId,
  string Color,
  int SortOrder);
