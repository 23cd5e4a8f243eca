/*
 * Defines the EPC element keys and their Russian labels. Most keys are sorted into private groups
 * (events, functions, information objects, organisation, systems, other), and public sets cover
 * connectors, child processes and references. IsResizable reads the private groups, while
 * CanHaveChildProcesses and CanAttachReference are merged into NotationsElements. AllElements
 * comes from reflection over the public static string fields.
 */
using System.Collections.Frozen;
using System.Reflection;
using WelveLia.Shared.Extensions;

namespace WelveLia.Shared.Constants.NotationElements;

public static class EpcElements
{
    public const string ACTIVITY = "activity"; // Функция
    public const string EVENT = "event"; // Событие
    public const string AND = "and"; // И
    public const string OR = "or"; // ИЛИ
    public const string XOR = "xor"; // Исключающее ИЛИ
    public const string ORGANIZATIONAL_UNIT = "organizational_unit"; //Организационная единица
    public const string PERSON = "person"; //Должность
    public const string ROLE = "role"; //Роль
    public const string LOCATION = "location"; //Локация
    public const string IT_SYSTEM = "it_system"; //Информационная система
    public const string DATABASE = "database"; //База данных
    public const string DOCUMENT = "document"; //Документ
    public const string PRODUCT = "product"; //Продукт
    public const string RISK = "risk"; //Риск
    public const string INTERFACE = "interface"; //Интерфейс процесса
    public const string ENTITY = "entity"; // Объект
    public const string CLUSTER_INFORMATION = "cluster_information"; //Кластер
    // Other
    public const string INPUT = "input"; // Текст

    /// <summary>
    /// Has one label for each of the 18 constants, INPUT included.
    /// </summary>
    public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
    {
        {ACTIVITY, "Функция"},
        {EVENT, "Событие"},
        {AND, "И"},
        {OR, "ИЛИ"},
        {XOR, "Исключающее ИЛИ"},
        {ORGANIZATIONAL_UNIT, "Организационная единица"},
        {PERSON, "Должность"},
        {ROLE, "Роль"},
        {LOCATION, "Локация"},
        {IT_SYSTEM, "Информационная система"},
        {DATABASE, "База данных"},
        {DOCUMENT, "Документ"},
        {PRODUCT, "Продукт"},
        {RISK, "Риск"},
        {INTERFACE, "Интерфейс процесса"},
        {ENTITY, "Объект"},
        {CLUSTER_INFORMATION, "Кластер"},
        {INPUT, "Текст"},
    }.ToFrozenDictionary();
    
    /// <summary>
    /// Besides this lazy source for AllElements, the collections that follow group the keys. AND,
    /// OR and XOR sit only in the public ConnectorElements, which IsResizable does not consult.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _allElements = new(() => GetConstantValues());
    //Events
    private static readonly IReadOnlyCollection<string> EventElements = [EVENT];
    //Connectors
    public static readonly IReadOnlyCollection<string> ConnectorElements = [AND, OR, XOR];
    //Functions
    private static readonly IReadOnlyCollection<string> FunctionElements = [ACTIVITY];
    //Objects
    private static readonly IReadOnlyCollection<string> InformationObjectElements = [DOCUMENT, DATABASE, PRODUCT];
    //Организация
    private static readonly IReadOnlyCollection<string> OrganizationalUnitElements = [ORGANIZATIONAL_UNIT, PERSON, ROLE, LOCATION];
    // Системы и приложения
    private static readonly IReadOnlyCollection<string> SystemAndApplicationElements = [IT_SYSTEM, INTERFACE];
    // Остальное
    private static readonly IReadOnlyCollection<string> OtherElements = [RISK, ENTITY, CLUSTER_INFORMATION];

    public static IEnumerable<string> AllElements => _allElements.Value;

    /// <summary>
    /// ACTIVITY is the only EPC type with child processes. NotationsElements also counts it as able
    /// to hold inner nodes.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanHaveChildProcesses =
    [
        ACTIVITY
    ];
    /// <summary>
    /// INTERFACE is the only EPC type merged into NotationsElements.CanAttachReference.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanAttachReference =
    [
        INTERFACE
    ];
    
    /// <summary>
    /// Empty, so there is no default property list for any EPC type.
    /// </summary>
    public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = new();

    /// <summary>
    /// Works like the other notations: a null className scans EpcElements itself, an unknown nested
    /// name throws ArgumentException, and the deferred result yields the 18 const keys.
    /// </summary>
    private static IEnumerable<string> GetConstantValues(string? className = null)
    {
        // Поиск типа со всеми константами: либо данный класс,
        // либо вложенный в него класс с переданным className
        var type = className == null
            ? typeof(EpcElements)
            : typeof(EpcElements).GetNestedType(className);
    
        if (type == null)
        {
            throw new ArgumentException($"Class {className} not found in EpcElements.");
        }
    
        // Получение всех полей типа
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Static);
        var constants = fields
            .Where(x => x.FieldType == typeof(string))
            .Select(field => (string?) field.GetValue(null));
    
        return constants;
    }
    
    /// <summary>
    /// Builds a fresh HashSet on each call from the function group and adds the event, information
    /// object, organisation, system and other groups. It then tests membership, or equality with
    /// INPUT. For example, "risk" is found via the other group and "input" by the final check.
    /// "xor" is in no group and null matches neither, so both give false.
    /// </summary>
    public static bool IsResizable(string? type)
    {
        return FunctionElements
            .ToHashSet()
            .AddRange(EventElements)
            .AddRange(InformationObjectElements)
            .AddRange(OrganizationalUnitElements)
            .AddRange(SystemAndApplicationElements)
            .AddRange(OtherElements)
            .Contains(type) || type == INPUT;
    }
    
    public static (string, string) GetTypeAndSubTypeElements(string? elementName)
    {
        return ("","");
    }
}
