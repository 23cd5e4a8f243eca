/*
 * Defines the element type strings of the UML deployment diagram with their Russian display names,
 * reusing the "uml_component" and "uml_interface" values of the component diagram, so a type
 * string alone does not tell the two diagrams apart. AllElements collects the public static string
 * fields by reflection, and every element may contain inner nodes.
 */
using System.Collections.Frozen;
using System.Reflection;

namespace WelveLia.Shared.Constants.NotationElements.Uml;

public static class UmlDeploymentElements
{
  public const string UML_COMPONENT = "uml_component";
  public const string UML_ARTEFACT = "uml_artefact";
  public const string UML_DEPLOYMENT_SPECIFICATION = "uml_deployment_specification";
  public const string UML_INTERFACE = "uml_interface";
  public const string UML_NODE = "uml_node";
  public const string UML_DEVICE = "uml_device";
  public const string UML_RUNTIME = "uml_runtime";

  public static readonly IReadOnlyCollection<string> CanHaveInnerNodes = new[] { UML_COMPONENT, UML_ARTEFACT, UML_DEPLOYMENT_SPECIFICATION, UML_INTERFACE, UML_NODE, UML_DEVICE, UML_RUNTIME };

  private static readonly Lazy<IEnumerable<string>> _allElements = new
    Lazy<IEnumerable<string>>(() => GetConstantValues());

  /// <summary>
  /// Empty, so no deployment element can have child processes.
  /// </summary>
  public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = Array.Empty<string>();

  public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
  {
    { UML_COMPONENT, "Компонент" },
    { UML_ARTEFACT, "Артефакт" },
    { UML_DEPLOYMENT_SPECIFICATION, "Спецификация развертывания" },
    { UML_INTERFACE, "Интерфейс" },
    { UML_NODE, "Узел" },
    { UML_DEVICE, "Устройство" },
    { UML_RUNTIME, "Среда выполнения" },
  }.ToFrozenDictionary();

  /// <summary>
  /// Starts with no entries, so no element has a default property template here.
  /// </summary>
  public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = [];

  public static IEnumerable<string> AllElements => _allElements.Value;

  /// <summary>
  /// Returns a deferred query, so the Lazy field caches the query and each enumeration re-reads the
  /// seven constants.
  /// </summary>
  private static IEnumerable<string> GetConstantValues(string? className = default)
  {
    var type = typeof(UmlDeploymentElements);
    var targetType = className is null ? type : type.GetNestedType(className, BindingFlags.Public);

    if (targetType is null)
    {
      throw new ArgumentException($"Class {className} not found in UmlElements.");
    }

    return targetType.GetFields(BindingFlags.Public | BindingFlags.Static)
      .Where(x => x.FieldType == typeof(string))
      .Select(field => (string)field.GetValue(null)!);
  }

  public static bool IsResizable(string type)
  {
    // Every type counts as resizable, including strings that are not elements of this diagram.
    return true;
  }

  public static (string type, string subtype) GetTypeAndSubTypeElements(string elementName)
  {
    return ("", "");
  }
}
