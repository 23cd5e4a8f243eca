using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Настройка отображения свойств на холсте для одного уровня (для ответа API).
/// Позиция — одна на настройку для редактируемых шаблонов (управляется темой для стандартных).
/// </summary>
/// <param name="NotationId">Идентификатор записи нотации (null — настройка уровня в рамках карты).</param>
/// <param name="LevelNumber">Номер уровня. Для редактируемых шаблонов равен 0 (ответ по одному уровню) или 0..n (ответ сразу по уровням).</param>
/// <param name="IsEnabled">Признак того, что отображение включено.</param>
/// <param name="IsShowProperties">Показывать свойства.</param>
/// <param name="Position">Позиция размещения свойств на холсте для этого уровня (для стандартных — управляется темой).</param>
/// <param name="BanCustomSettings">Запрет пользовательских настроек на свойства для этого уровня.</param>
/// <param name="Properties">Элементы отображаемых свойств.</param>
public record CanvasPropertyDisplaySettingDto(
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? NotationId,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? LevelNumber,
  bool IsEnabled,
  bool IsShowProperties,
  string? Position,
  bool BanCustomSettings,
  IReadOnlyCollection<CanvasPropertyDisplayItemDto> Properties);
