namespace WelveLia.Shared.Constants.BaseTypes;

/// <summary>
/// Сущность типов данных
/// </summary>
public static class BaseTypeDataType
{
    /// <summary>
    /// Тип данных строка
    /// </summary>
    public const string String = "string";

    /// <summary>
    /// Тип данных числовое
    /// </summary>
    public const string Number = "number";

    /// <summary>
    /// Тип данных логическое
    /// </summary>
    public const string Boolean = "boolean";

    /// <summary>
    /// Тип данных дата
    /// </summary>
    public const string Date = "date";

    /// <summary>
    /// Тип данных время времени
    /// </summary>
    public const string Time = "time";

    /// <summary>
    /// Тип данных файл
    /// </summary>
    public const string File = "file";

    /// <summary>
    /// Тип данных ссылка
    /// </summary>
    public const string Link = "link";

    /// <summary>
    /// Тип данных изображение
    /// </summary>
    public const string Image = "image";

    /// <summary>
    /// Тип данных иконка
    /// </summary>
    public const string Icon = "icon";

    /// <summary>
    /// Тип данных список
    /// </summary>
    public const string List = "list";

    /// <summary>
    /// Тип данных дерево
    /// </summary>
    public const string Tree = "tree";

    /// <summary>
    /// Тип данных справочник
    /// </summary>
    public const string Directory = "directory";
}

/// <summary>
/// Сущность наименований типов данных 
/// </summary>
public static class BaseTypeName
{
    /// <summary>
    /// Тип данных  Текст
    /// </summary>
    public const string Text = "Текст";

    /// <summary>
    /// Тип данных  Целое число
    /// </summary>
    public const string Number = "Целое число";

    /// <summary>
    /// Тип данных  Десятичное число
    /// </summary>
    public const string Decimal = "Десятичное число";

    /// <summary>
    /// Тип данных  Процент
    /// </summary>
    public const string Percent = "Процент";

    /// <summary>
    /// Тип данных  Истина/ложь
    /// </summary>
    public const string Boolean = "Истина/ложь";

    /// <summary>
    /// Тип данных  Дата
    /// </summary>
    public const string Date = "Дата";

    /// <summary>
    /// Тип данных  Время
    /// </summary>
    public const string Time = "Время";

    /// <summary>
    /// Тип данных  Файл
    /// </summary>
    public const string File = "Файл";

    /// <summary>
    /// Тип данных  Ссылка
    /// </summary>
    public const string Link = "Ссылка";

    /// <summary>
    /// Тип данных Изображение
    /// </summary>
    public const string Image = "Изображение";

    /// <summary>
    /// Тип данных  Иконка
    /// </summary>
    public const string Icon = "Иконка";

    /// <summary>
    /// Тип данных  Список
    /// </summary>
    public const string List = "Список";

    /// <summary>
    /// Тип данных ОШС
    /// </summary>
    public const string Tree = "ОШС";
}

/// <summary>
/// Сущность наименований категорий типов данных 
/// </summary>
public static class BaseTypeCategoryAlias
{
    /// <summary>
    /// Тип данных Базовые
    /// </summary>
    public const string Simple = "Базовые";

    /// <summary>
    /// Тип данных Дополнительные
    /// </summary>
    public const string Additional = "Дополнительные";

    /// <summary>
    /// Тип данных Справочники
    /// </summary>
    public const string Catalogs = "Справочники";
}

/// <summary>
/// Сущность типов редакторов типов данных
/// </summary>
public static class BaseTypeEditorType
{
    /// <summary>
    /// DevExtreme Текстовая область
    /// </summary>
    public const string DxTextArea = "dxTextArea";

    /// <summary>
    /// DevExtreme Поле с числом
    /// </summary>
    public const string DxNumberBox = "dxNumberBox";

    /// <summary>
    /// DevExtreme Однострочный флажок
    /// </summary>
    public const string DxCheckBox = "dxCheckBox";

    /// <summary>
    /// DevExtreme Поле с представлением даты
    /// </summary>
    public const string DxDateBox = "dxDateBox";

    /// <summary>
    /// DevExtreme Поле с выбором времени
    /// </summary>
    public const string DxTimeBox = "dxTimeBox";

    /// <summary>
    /// DevExtreme Однострочное текстовое поле
    /// </summary>
    public const string DxTextBox = "dxTextBox";

    /// <summary>
    /// DevExtreme Кнопка
    /// </summary>
    public const string DxButton = "dxButton";

    /// <summary>
    /// DevExtreme Кнопка загрузки файла
    /// </summary>
    public const string Upload = "Upload";

    /// <summary>
    /// DevExtreme Кнопка загрузки изображения
    /// </summary>
    public const string Image = "Image";

    /// <summary>
    /// DevExtreme Выпадающий список
    /// </summary>
    public const string List = "list";

    /// <summary>
    /// Елемент отображения структуры ОШС
    /// </summary>
    public const string Tree = "tree";
}

/// <summary>
/// Сущность формата форматов типов данных
/// </summary>
public static class BaseTypeFormat
{
    /// <summary>
    /// Десятичный формат
    /// </summary>
    public const string Decimal = "decimal";

    /// <summary>
    /// Процентный формат
    /// </summary>
    public const string Percent = "percent";

    /// <summary>
    /// Формат даты
    /// </summary>
    public const string Date = "date";

    /// <summary>
    /// Формат времени
    /// </summary>
    public const string Time = "time";
}
