/*
 * Describes each base property type as a nested class implementing IBaseType, whose fixed getters
 * give a display label, an editor widget name, a data type key, an optional format and a category.
 * Callers pick a type by instantiating its class and reading these values; no instance holds
 * state, so any two instances of one class are interchangeable.
 */
namespace WelveLia.Shared.Constants.BaseTypes;

/// <summary>
/// Within this class the nested names Decimal, Boolean and File hide the same-named System types,
/// so code added here must fully qualify the framework ones.
/// </summary>
public static class BaseDataType
{
  public class Text : IBaseType
  {
    public string Name => "Текст";
    public string EditorType => "dxTextArea";
    public string DataType => "string";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Simple;
  }

  public class Number : IBaseType
  {
    public string Name => "Целое число";
    public string EditorType => "dxNumberBox";
    public string DataType => "number";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Simple;
  }

  /// <summary>
  /// Number, Decimal and Percent share DataType "number" and the same editor; only Format (null,
  /// "decimal", "percent") tells them apart, so code branching on DataType alone treats all three
  /// the same.
  /// </summary>
  public class Decimal : IBaseType
  {
    public string Name => "Десятичное число";
    public string EditorType => "dxNumberBox";
    public string DataType => "number";
    public string? Format => "decimal";
    public BaseTypeCategory Category => BaseTypeCategory.Simple;
  }

  public class Percent : IBaseType
  {
    public string Name => "Процент";
    public string EditorType => "dxNumberBox";
    public string DataType => "number";
    public string? Format => "percent";
    public BaseTypeCategory Category => BaseTypeCategory.Simple;
  }

  public class Boolean : IBaseType
  {
    public string Name => "Истина/ложь";
    public string EditorType => "dxCheckBox";
    public string DataType => "boolean";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Simple;
  }

    /// <summary>
    /// Date and Time each have their own DataType, with Format repeating it.
    /// </summary>
    public class Date : IBaseType
    {
        public string Name => "Дата";
        public string EditorType => "dxDateBox";
        public string DataType => "date";
        public string? Format => "date";
        public BaseTypeCategory Category => BaseTypeCategory.Simple;
    }

    public class Time : IBaseType
    {
        public string Name => "Время";
        public string EditorType => "dxTimeBox";
        public string DataType => "time";
        public string? Format => "time";
        public BaseTypeCategory Category => BaseTypeCategory.Simple;
    }

  /// <summary>
  /// From here on every type has the Additional category; all types above it are Simple.
  /// </summary>
  public class File : IBaseType
  {
    public string Name => "Файл";
    public string EditorType => "Upload";
    public string DataType => "file";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Additional;
  }

  public class Link : IBaseType
  {
    public string Name => "Ссылка";
    public string EditorType => "dxTextBox";
    public string DataType => "link";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Additional;
  }

  public class Image : IBaseType
  {
    public string Name => "Изображение";
    public string EditorType => "Image";
    public string DataType => "image";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Additional;
  }

  /// <summary>
  /// Icon uses the same text box editor as Link and differs only in DataType.
  /// </summary>
  public class Icon : IBaseType
  {
    public string Name => "Иконка";
    public string EditorType => "dxTextBox";
    public string DataType => "icon";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Additional;
  }
  
  /// <summary>
  /// List and Tree use the same string for EditorType and DataType.
  /// </summary>
  public class List : IBaseType
  {
    public string Name => "Список";
    public string EditorType => "list";
    public string DataType => "list";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Additional;
  }
  
  public class Tree : IBaseType
  {
    public string Name => "ОШС";
    public string EditorType => "tree";
    public string DataType => "tree";
    public string? Format => null;
    public BaseTypeCategory Category => BaseTypeCategory.Additional;
  }

}
