/*
 * Defines the C4 element type keys and the rules the editor reads for them. These rules cover
 * which types may hold child processes or carry a reference, which types each diagram level
 * (context, container, component) allows and how many of them, the display labels, and the
 * properties new elements and straight-flow connectors start with. GetChildVariant links the three
 * levels into a chain, and ElementsByVariant and MaxElementCounts are keyed by the same level
 * strings. AllElements is found by reflection over this class's public static string fields, so
 * any const added here joins it without further wiring.
 */
using System.Collections.Frozen;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;

namespace WelveLia.Shared.Constants.NotationElements;

public static class C4Elements
{
    
    //"Пользователь"
    public const string PERSON = "c4_person";
    
    //"Программная система"
    public const string SOFTWARE_SYSTEM = "c4_software_system";
    
    //"Внешняя программная система"
    public const string EXTERNAL_SOFTWARE_SYSTEM = "c4_external_software_system";
    
    //"Контейнер"
    public const string CONTAINER = "c4_container";
    
    //"Контейнер - База данных"
    public const string CONTAINER_DATABASE = "c4_container_database";
    
    //"Внешний контейнер - База данных"
    public const string EXTERNAL_CONTAINER_DATABASE = "c4_external_container_database";
    
    //"Внешний контейнер"
    public const string EXTERNAL_CONTAINER = "c4_external_container";
    
    //"Компонент"
    public const string COMPONENT = "c4_component";

    
    
    /// <summary>
    /// Empty for C4, so C4 adds nothing when NotationsElements unions the inner-node sets.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanHaveInnerNodes = Array.Empty<string>();
    
    /// <summary>
    /// The factory runs on the first read of AllElements, and the default Lazy mode runs it once
    /// even if threads race. What gets cached is the deferred LINQ query, so each enumeration reads
    /// the field values again.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _allElements = new(() => GetConstantValues());

    public static IEnumerable<string> AllElements => _allElements.Value;

    /// <summary>
    /// Only these three C4 types take part in NotationsElements.CanHaveChildProcesses.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanHaveChildProcesses =
    [
        SOFTWARE_SYSTEM,
        CONTAINER,
        COMPONENT
    ];
    
    /// <summary>
    /// EXTERNAL_CONTAINER is the single C4 type merged into NotationsElements.CanAttachReference.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanAttachReference =
    [
        EXTERNAL_CONTAINER
    ];
    
    /// <summary>
    /// Keyed by level name, the same strings GetChildVariant uses. PERSON and
    /// EXTERNAL_SOFTWARE_SYSTEM are allowed on every level. CONTAINER appears only at container
    /// level, while the two external container types appear only at component level. Keys compare
    /// case-sensitively, so "Context" finds nothing.
    /// </summary>
    public static readonly FrozenDictionary<string, FrozenSet<string>> ElementsByVariant =
        new Dictionary<string, FrozenSet<string>>
        {
            ["context"] = FrozenSet.ToFrozenSet([PERSON, SOFTWARE_SYSTEM, EXTERNAL_SOFTWARE_SYSTEM]),
            ["container"] = FrozenSet.ToFrozenSet([PERSON, EXTERNAL_SOFTWARE_SYSTEM, CONTAINER, CONTAINER_DATABASE]),
            ["component"] = FrozenSet.ToFrozenSet([PERSON, EXTERNAL_SOFTWARE_SYSTEM, COMPONENT, EXTERNAL_CONTAINER_DATABASE, EXTERNAL_CONTAINER]),
        }.ToFrozenDictionary();
    
    /// <summary>
    /// Only the context level has an entry: SOFTWARE_SYSTEM mapped to 1. The container and
    /// component levels hold empty maps, so no type has a count there.
    /// </summary>
    public static readonly FrozenDictionary<string, FrozenDictionary<string, int>> MaxElementCounts =
        new Dictionary<string, FrozenDictionary<string, int>>
        {
            ["context"] = new Dictionary<string, int>
            {
                [SOFTWARE_SYSTEM] = 1
            }.ToFrozenDictionary(),
            ["container"] = FrozenDictionary<string, int>.Empty,
            ["component"] = FrozenDictionary<string, int>.Empty
        }.ToFrozenDictionary();
    
    /// <summary>
    /// Maps each of the eight constants to its Russian label. The brace initializer calls Add, so a
    /// repeated key would throw while the class is being initialised.
    /// </summary>
    public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
    {
        {PERSON, "Пользователь"},
        {SOFTWARE_SYSTEM, "Программная система"},
        {EXTERNAL_SOFTWARE_SYSTEM, "Внешняя программная система"},
        {CONTAINER_DATABASE, "Контейнер - База данных"},
        {EXTERNAL_CONTAINER_DATABASE, "Внешний контейнер - База данных"},
        {CONTAINER, "Контейнер"},
        {EXTERNAL_CONTAINER, "Внешний контейнер"},
        {COMPONENT, "Компонент"},
    }.ToFrozenDictionary();
    
    /// <summary>
    /// Property keys given to a new element by type. All eight types get system_description, and
    /// the container, database and component types also get system_technology. It is a plain
    /// Dictionary, so indexing a type with no entry throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = new()
    {
        {
            C4Elements.PERSON,
            [
                "system_description"
            ]
        },
        {
            C4Elements.SOFTWARE_SYSTEM,
            [
                "system_description"
            ]
        },
        {
            C4Elements.EXTERNAL_SOFTWARE_SYSTEM,
            [
                "system_description"
            ]
        },
        {
            C4Elements.CONTAINER_DATABASE,
            [
                "system_description",
                "system_technology"
            ]
        },
        {
            C4Elements.EXTERNAL_CONTAINER_DATABASE,
            [
                "system_description",
                "system_technology"
            ]
        },
        {
            C4Elements.CONTAINER,
            [
                "system_description",
                "system_technology"
            ]
        },
        {
            C4Elements.EXTERNAL_CONTAINER,
            [
                "system_description",
                "system_technology"
            ]
        },
        {
            C4Elements.COMPONENT,
            [
                "system_description",
                "system_technology"
            ]
        }
    };
    
    /// <summary>
    /// Only StraightFlow connectors have a template here, holding just system_technology.
    /// </summary>
    public static readonly Dictionary<ConnectionType, string[]> GetDefaultConnectorPropertyTemplate = new()
    {
        {
            ConnectionType.StraightFlow, ["system_technology"]
        },
    };

    /// <summary>
    /// Steps one level down the chain: "context" gives "container" and "container" gives
    /// "component". "component" or any other string gives null, which marks the bottom.
    /// </summary>
    public static string? GetChildVariant(string parentVariant)
    {
        return parentVariant switch
        {
            "context" => "container",
            "container" => "component",
            _ => null
        };
    }

    /// <summary>
    /// With className null the class itself is scanned. Otherwise GetNestedType looks for a public
    /// nested class of that name, and a missing one yields null, which leads to the
    /// ArgumentException below. Only fields typed string pass the filter, so the const keys come
    /// back and collections such as DISPLAY_NAME_BY_NAME are skipped.
    /// </summary>
    private static IEnumerable<string> GetConstantValues(string? className = null)
    {
        // Поиск типа со всеми константами: либо данный класс,
        // либо вложенный в него класс с переданным className
        var type = className == null
            ? typeof(C4Elements)
            : typeof(C4Elements).GetNestedType(className);
    
        if (type == null)
        {
            throw new ArgumentException($"Class {className} not found in C4Elements.");
        }
    
        // Получение всех полей типа
        var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var constants = fields
            .Where(x => x.FieldType == typeof(string))
            .Select(field => (string?) field.GetValue(null));
    
        return constants;
    }
    
    /// <summary>
    /// Reports every C4 type as resizable, whatever the argument, null included.
    /// </summary>
    public static bool IsResizable(string? type)
    {
        return true;
    }
    
    public static (string, string) GetTypeAndSubTypeElements(string? elementName)
    {
        return ("", "");
    }
}
