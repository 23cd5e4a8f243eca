namespace WelveLia.Export.TipTapToDocx;

/// <summary>
/// Описание того, как представить значение property для пользователя — тип редактора и формат.
/// Проекция из PropertyMetadata.Name (вида "LabelTrue:LabelFalse" / "Format|Day|Hour|Minute|Second")
/// и ConstructorPropertyType.EditorType (selectEnum / selectBooleanType / runtimeDuration / ...).
/// </summary>
public readonly record struct PropertyDisplayType(string? EditorType, string? Format);

/// <summary>
/// Labels для булевых значений вида "LabelTrue:LabelFalse" (например, "Истина:Ложь", "Да:Нет", "Enabled:Disabled").
/// </summary>
public readonly record struct BooleanLabels(string True, string False);

/// <summary>
/// Units для свойств с типом времени (selectTime): day/hour/minute/second.
/// </summary>
public readonly record struct DurationUnits(string Day, string Hour, string Minute, string Second);
