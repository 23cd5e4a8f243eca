using WelveLia.Shared.Constants.BaseTypes;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Базовый тип уточнения (Customizations) для формы редактирования.
/// </summary>
/// <param name="Id">Идентификатор.</param>
/// <param name="Name">Наименование.</param>
/// <param name="DataType">Тип данных.</param>
/// <param name="EditorType">Тип редактора.</param>
/// <param name="Format">Формат.</param>
/// <param name="BaseTypeCategory">Категория базового типа.</param>
/// <param name="PropertyTypeId">Идентификатор типа свойства (ПВФ) для обратной совместимости с PropertyInput.</param>
public record BaseTypeDTO(
  int Id,
  string Name,
  string DataType,
  string EditorType,
  string Format,
  BaseTypeCategory BaseTypeCategory,
  int PropertyTypeId);
