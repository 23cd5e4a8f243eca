/*
 * Defines the element type strings of the UML component diagram, with Russian display names and
 * sets saying which elements may contain others, sit on a border or be resized. AllElements is
 * found by reflection over the class's public static string fields, so adding a new string
 * constant here adds it to that list.
 */
using System.Collections.Frozen;
using System.Reflection;

namespace WelveLia.Shared.Constants.NotationElements.Uml;

public static class UmlComponentsElements
{
  public const string UML_COMPONENT = "uml_component";
  public const string UML_CLASS = "uml_class";
  public const string UML_OBJECT = "uml_object";
  public const string UML_INTERFACE = "uml_interface";
  public const string UML_PORT = "uml_port";
  public const string UML_PROVIDED_INTERFACE = "uml_provided_interface";
  public const string UML_REQUIRED_INTERFACE = "uml_required_interface";

  /// <summary>
  /// Caches the reflection query, not its results: the returned sequence is deferred, so each
  /// enumeration of AllElements reads the fields again.
  /// </summary>
  private static readonly Lazy<IEnumerable<string>> _allElements = new
    Lazy<IEnumerable<string>>(() => GetConstantValues());

  private static readonly Lazy<IEnumerable<string>> _canHaveBoundaryNodes = new
    Lazy<IEnumerable<string>>(() => new HashSet<string> { UML_COMPONENT, UML_PORT });

  /// <summary>
  /// Boundary elements and border-attachable elements are the same three types; the port is also
  /// one of the types that can hold boundary nodes.
  /// </summary>
  private static readonly Lazy<IEnumerable<string>> _boundaryElements = new
    Lazy<IEnumerable<string>>(() => new HashSet<string>
  { UML_PROVIDED_INTERFACE, UML_REQUIRED_INTERFACE, UML_PORT });

  private static readonly Lazy<IEnumerable<string>> _canAttachToBorder = new
    Lazy<IEnumerable<string>>(() => new HashSet<string>
{ UML_PROVIDED_INTERFACE, UML_REQUIRED_INTERFACE, UML_PORT });

  public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = Array.Empty<string>();

  public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
  {
    { UML_COMPONENT, "Компонент" },
    { UML_CLASS, "Класс" },
    { UML_OBJECT, "Объект" },
    { UML_PORT, "Порт" },
    { UML_INTERFACE, "Интерфейс" },
    { UML_PROVIDED_INTERFACE, "Предоставляемый интерфейс" },
    { UML_REQUIRED_INTERFACE, "Требуемый интерфейс" },
  }.ToFrozenDictionary();

  public static readonly IReadOnlyCollection<string> CanHaveInnerNodes = new[] { UML_COMPONENT, UML_CLASS, UML_OBJECT, UML_INTERFACE, UML_PORT };
  public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = [];

  public static IEnumerable<string> AllBoundaryElements => _boundaryElements.Value;
  public static IEnumerable<string> CanHaveBoundaryNodes => _canHaveBoundaryNodes.Value;
  public static IEnumerable<string> AllElements => _allElements.Value;
  public static IEnumerable<string> CanAttachToBorder => _canAttachToBorder.Value;

  private static IEnumerable<string> GetConstantValues(string? className = default)
  {
    var type = typeof(UmlComponentsElements);
    // A null className reflects over this class itself; any other name must match a public nested
    // type, or an ArgumentException is thrown.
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
    // Every element except the provided and required interfaces is resizable; a string that is not
    // an element here, such as "uml_node", returns false.
    return AllElements.ToHashSet().Except(new[] { UML_PROVIDED_INTERFACE, UML_REQUIRED_INTERFACE }).Contains(type);
  }

  public static (string type, string subtype) GetTypeAndSubTypeElements(string elementName)
  {
    return ("", "");
  }
}
