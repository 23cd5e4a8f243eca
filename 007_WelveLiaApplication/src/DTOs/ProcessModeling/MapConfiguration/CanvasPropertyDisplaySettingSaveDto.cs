using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Настройка отображения свойств на холсте для сохранения (запрос).
/// Позиция — одна на настройку (ниже названия по умолчанию для редактируемых моделей; со смещением по центру для стандартных — управляется темой).
/// IsShowProperties для стандартных шаблонов управляется темой в коде.
/// </summary>
/// <param name="NotationId">Идентификатор записи нотации (null — настройка уровня в рамках карты).</param>
/// <param name="LevelNumber">Номер уровня. Для редактируемых шаблонов игнорируется (равно 0). Для стандартных шаблонов 0..n.</param>
/// <param name="IsEnabled">Признак того, что отображение включено.</param>
/// <param name="IsShowProperties">Показывать свойства. Для стандартных шаблонов управляется темой в коде, на клиент не выводится.</param>
/// <param name="Position">Позиция размещения свойств (явное указание).</param>
/// <param name="BanCustomSettings">Запрет пользовательских настроек на свойства для этого уровня.</param>
/// <param name="Properties">Список элементов отображения свойств (до 6 элементов).</param>
public record CanvasPropertyDisplaySettingSaveDto(
  int? NotationId,
  int? LevelNumber,
  bool IsEnabled,
  bool IsShowProperties,
  string? Position,
  bool BanCustomSettings,
  [property: MaxLength(6)] IReadOnlyCollection<CanvasPropertyDisplayItemDto> Properties);
