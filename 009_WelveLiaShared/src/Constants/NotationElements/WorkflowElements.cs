/*
 * Defines the element type strings of the workflow diagram and their Russian display names, with
 * AllElements built by reflection from the class's public static string fields. Only the process
 * element may have child processes or carry a reference, and default connector properties are
 * given per ConnectionType.
 */
using WelveLia.Shared.Enums;
using System.Collections.Frozen;
using System.Reflection;

namespace WelveLia.Shared.Constants.NotationElements;

public static class WorkflowElements
{
  /// <summary>
  /// The value "superProcess" differs from the constant's name; stored type strings use the value.
  /// </summary>
  public const string PROCESS = "superProcess";
  public const string IN_OUT = "in_out";
  public const string IF_ELEMENT = "ifElement";
  public const string INFORMATION_SYSTEMS = "informationSystems";
  public const string HORIZONTAL_ROAD = "horizontalRoad";
  public const string VERTICAL_ROAD = "verticalRoad";
  public const string INPUT = "input";
  public const string GROUP = "workflow_group";

  public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
  {
    { PROCESS, "Процесс" },
    { IN_OUT, "Вход/Выход" },
    { IF_ELEMENT, "Условие" },
    { INFORMATION_SYSTEMS, "Информационные системы" },
    { HORIZONTAL_ROAD, "Горизонтальная дорожка" },
    { VERTICAL_ROAD, "Вертикальная дорожка" },
    { INPUT, "Текст" },
    { GROUP, "Группа" },
  }.ToFrozenDictionary();

  private static readonly Lazy<IEnumerable<string>> _allElements = new
      Lazy<IEnumerable<string>>(() => GetConstantValues());

  public static IEnumerable<string> AllElements => _allElements.Value;

  public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = [PROCESS];
  public static readonly IReadOnlyCollection<string> CanAttachReference = [PROCESS];

  public static readonly Dictionary<string,string[]> GetDefaultPropertyTemplate = [];

  /// <summary>
  /// Only Default and Flow connections get the "system_probability" property; any other
  /// ConnectionType has no key, so the indexer throws KeyNotFoundException and TryGetValue is
  /// needed.
  /// </summary>
  public static readonly Dictionary<ConnectionType, string[]> GetDefaultConnectorPropertyTemplate =
    new()
    {
      { ConnectionType.Default, ["system_probability"] },
      { ConnectionType.Flow, ["system_probability"] },
    };


  private static IEnumerable<string> GetConstantValues(string? className = default)
  {
    var type = typeof(WorkflowElements);
    var targetType = className is null ? type : type.GetNestedType(className, BindingFlags.Public);

    if (targetType is null)
    {
      throw new ArgumentException($"Class {className} not found in WorkflowElements.");
    }

    // Apart from the eight constants no public static field is a string, so AllElements holds
    // exactly those eight values.
    return targetType.GetFields(BindingFlags.Public | BindingFlags.Static)
      .Where(x => x.FieldType == typeof(string))
      .Select(field => (string)field.GetValue(null)!);
  }

  public static bool IsResizable(string type)
  {
    return true;
  }

  public static (string type, string subtype) GetTypeAndSubTypeElements(string elementName)
  {
    return ("", "");
  }
}
