/*
 * Defines the element type strings of the value-added chain diagram and their Russian display
 * names, with reflection building AllElements from the class's public static string fields. Only
 * the value-added chain element may have child processes or carry a reference, and every type is
 * resizable.
 */
using System.Collections.Frozen;
using System.Reflection;

namespace WelveLia.Shared.Constants.NotationElements;

public static class VadElements
{
  public const string VALUE_ADDED_CHAIN = "value_added_chain";
  public const string CLUSTER = "cluster";
  public const string ORGANIZATION_UNIT = "organization_unit";
  public const string TECHNICAL_TERM = "technical_term";
  /// <summary>
  /// Shares the value "input" with WorkflowElements.INPUT, so the string is the same in both
  /// notations.
  /// </summary>
  public const string INPUT = "input";
  public const string PRODUCT_SERVICE = "product_service";
  public const string INFO_SERVICE = "info_service";

  public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
  {
    { VALUE_ADDED_CHAIN, "Цепочка создания добавленной стоимости" },
    { CLUSTER, "Кластер" },
    { ORGANIZATION_UNIT, "Организационная единица" },
    { TECHNICAL_TERM, "Технический термин" },
    { INPUT, "Текст" },
    { PRODUCT_SERVICE, "Продукт/Сервис" },
    { INFO_SERVICE, "Информационный сервис" }
  }.ToFrozenDictionary();

  /// <summary>
  /// Reflection reads only string-typed fields, so the dictionary and collection fields are skipped
  /// and the seven constants remain.
  /// </summary>
  private static readonly Lazy<IEnumerable<string>> _allElements = new
      Lazy<IEnumerable<string>>(() => GetConstantValues());
  public static IEnumerable<string> AllElements => _allElements.Value;

  private static IEnumerable<string> GetConstantValues(string? className = default)
  {
    var type = typeof(VadElements);
    var targetType = className is null ? type : type.GetNestedType(className, BindingFlags.Public);

    if (targetType is null)
    {
      throw new ArgumentException($"Class {className} not found in VadElements.");
    }

    return targetType.GetFields(BindingFlags.Public | BindingFlags.Static)
      .Where(x => x.FieldType == typeof(string))
      .Select(field => (string)field.GetValue(null)!);
  }

  public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = [VALUE_ADDED_CHAIN];
  public static readonly IReadOnlyCollection<string> CanAttachReference = [VALUE_ADDED_CHAIN];

  /// <summary>
  /// Starts empty, so indexing it with any element name throws KeyNotFoundException; TryGetValue
  /// avoids that.
  /// </summary>
  public static readonly Dictionary<string,string[]> GetDefaultPropertyTemplate = [];

  public static bool IsResizable(string type)
  {
    return true;
  }
  public static (string type, string subtype) GetTypeAndSubTypeElements(string elementName)
  {
    return ("", "");
  }
}
