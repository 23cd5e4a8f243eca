namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

/// <summary>
/// Результат разрешения значения оси матрицы для узла BPMN.
/// <para>
/// <b>Value</b> — основное значение (MainFieldValue справочника, основная строка
/// оргструктуры, имя файла или простое значение). Используется для визуализации и группировки.
/// </para>
/// <para>
/// <b>AdditionalValue</b> — значение из другой колонки (поля дополнения справочника
/// или дополнительные строки оргструктуры). Участвует в group key
/// для детерминированности, но не используется для визуализации.
/// </para>
/// </summary>
public readonly record struct MatrixAxisResolvedValue(string? Value, string? AdditionalValue);
