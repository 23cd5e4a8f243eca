/*
 * Catalogues the element type keys of this notation as one nested static class of string constants
 * per layer, and maps each key to a Russian display name. The static constructor wraps a
 * reflection read of each nested class in a Lazy, so each layer list is built from the constants
 * themselves on first use, and a new constant joins its list without further edits. Union sets
 * built from those lists back AllElements, CanHaveInnerNodes and IsResizable, and
 * GetTypeAndSubTypeElements checks the lists in turn to name an element's layer. Static field
 * initializers run before the static constructor, so the display map and the small lookup
 * collections exist before any Lazy is created.
 */
using System.Collections.Frozen;
using WelveLia.Shared.Extensions;

namespace WelveLia.Shared.Constants.NotationElements;

public static class ArchimateElements
{
    /// <summary>
    /// Keyed by the constant values of the nested layer classes, and each of the 62 constants below
    /// has exactly one entry. The entries are written by hand, unlike the reflected layer lists, so
    /// a new constant needs a line here too. The collection initializer calls Add, so two keys with
    /// the same string would throw while the type initializes. ToFrozenDictionary then fixes the
    /// contents for read-only lookups.
    /// </summary>
    public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME =
        new Dictionary<string, string>
        {
            // BusinessLayer
            { BusinessLayer.BUSINESS_ACTOR, "Бизнес-актор" },
            { BusinessLayer.BUSINESS_ROLE, "Бизнес-роль" },
            { BusinessLayer.BUSINESS_COLLABORATION, "Бизнес-коллаборация" },
            { BusinessLayer.BUSINESS_INTERFACE, "Бизнес-интерфейс" },
            { BusinessLayer.BUSINESS_PROCESS, "Бизнес-процесс" },
            { BusinessLayer.BUSINESS_FUNCTION, "Бизнес-функция" },
            { BusinessLayer.BUSINESS_INTERACTION, "Бизнес-взаимодействие" },
            { BusinessLayer.BUSINESS_EVENT, "Бизнес-событие" },
            { BusinessLayer.BUSINESS_SERVICE, "Бизнес-сервис" },
            { BusinessLayer.BUSINESS_OBJECT, "Бизнес-объект" },
            { BusinessLayer.BUSINESS_CONTRACT, "Контракт" },
            { BusinessLayer.BUSINESS_REPRESENTATION, "Носитель информации" },
            { BusinessLayer.BUSINESS_PRODUCT, "Продукт" },

            // StrategyLayer
            { StrategyLayer.STRATEGY_RESOURCE, "Ресурс" },
            { StrategyLayer.STRATEGY_CAPABILITY, "Способность" },
            { StrategyLayer.STRATEGY_VALUE_STREAM, "Поток создания ценности" },
            { StrategyLayer.STRATEGY_COURSE_OF_ACTION, "Направление действий" },

            // AppLayer
            { AppLayer.APP_COMPONENT, "Компонент приложения" },
            { AppLayer.APP_COLLABORATION, "Коллаборация приложений" },
            { AppLayer.APP_INTERFACE, "Интерфейс приложения" },
            { AppLayer.APP_FUNCTION, "Функция приложения" },
            { AppLayer.APP_INTERACTION, "Взаимодействие приложений" },
            { AppLayer.APP_PROCESS, "Процесс приложения" },
            { AppLayer.APP_EVENT, "Событие приложения" },
            { AppLayer.APP_SERVICE, "Сервис приложения" },
            { AppLayer.APP_OBJECT, "Объект данных" },

            // ImplementationAndMigrationLayer
            { ImplementationAndMigrationLayer.IMPL_WORK_PACKAGE, "Пакет работ" },
            { ImplementationAndMigrationLayer.IMPL_DELIVERABLE, "Поставляемый результат" },
            { ImplementationAndMigrationLayer.IMPL_IMPLEMENTATION_EVENT, "Событие реализации" },
            { ImplementationAndMigrationLayer.IMPL_PLATEAU, "Плато" },
            { ImplementationAndMigrationLayer.IMPL_GAP, "Разрыв" },

            // TechnologyAndPhysicalLayer
            { TechnologyAndPhysicalLayer.TECHNO_NODE, "Узел" },
            { TechnologyAndPhysicalLayer.TECHNO_DEVICE, "Устройство" },
            { TechnologyAndPhysicalLayer.TECHNO_SYSTEM_PO, "Системное ПО" },
            { TechnologyAndPhysicalLayer.TECHNO_COLLABORATION, "Технологическая коллаборация" },
            { TechnologyAndPhysicalLayer.TECHNO_INTERFACE, "Технологический интерфейс" },
            { TechnologyAndPhysicalLayer.TECHNO_PATH, "Канал" },
            { TechnologyAndPhysicalLayer.TECHNO_COMMUNICATION_NETWORK, "Коммуникационная сеть" },
            { TechnologyAndPhysicalLayer.TECHNO_FUNCTION, "Технологическая функция" },
            { TechnologyAndPhysicalLayer.TECHNO_PROCESS, "Технологический процесс" },
            { TechnologyAndPhysicalLayer.TECHNO_INTERACTION, "Технологическое взаимодействие" },
            { TechnologyAndPhysicalLayer.TECHNO_EVENT, "Технологическое событие" },
            { TechnologyAndPhysicalLayer.TECHNO_SERVICE, "Технологический сервис" },
            { TechnologyAndPhysicalLayer.TECHNO_ARTIFACT, "Артефакт" },
            { TechnologyAndPhysicalLayer.TECHNO_EQUIPMENT, "Оборудование" },
            { TechnologyAndPhysicalLayer.TECHNO_FACILITY, "Сооружение" },
            { TechnologyAndPhysicalLayer.TECHNO_DISTRIBUTION_NETWORK, "Распределительная сеть" },
            { TechnologyAndPhysicalLayer.TECHNO_MATERIAL, "Материал" },

            // MotivationLayer
            { MotivationLayer.MOTIVATION_STAKEHOLDER, "Заинтересованная сторона" },
            { MotivationLayer.MOTIVATION_DRIVER, "Драйвер" },
            { MotivationLayer.MOTIVATION_ASSESSMENT, "Оценка" },
            { MotivationLayer.MOTIVATION_GOAL, "Цель" },
            { MotivationLayer.MOTIVATION_OUTCOME, "Итог" },
            { MotivationLayer.MOTIVATION_PRINCIPLE, "Принцип" },
            { MotivationLayer.MOTIVATION_REQUIREMENT, "Требование" },
            { MotivationLayer.MOTIVATION_CONSTRAINT, "Ограничение" },
            { MotivationLayer.MOTIVATION_MEANING, "Значение" },
            { MotivationLayer.MOTIVATION_VALUE, "Ценность" },

            // CompositeLayer
            { CompositeLayer.A_LOCATION, "Локация" },
            { CompositeLayer.A_GROUPING, "Группа" },

            // OtherLayer
            { OtherLayer.A_AND, "И" },
            { OtherLayer.A_OR, "Или" },
        }.ToFrozenDictionary();

    // Элементы, которые могут содержать дочерние процессы.
    public static readonly IReadOnlyCollection<string> CanHaveChildProcesses =
        [BusinessLayer.BUSINESS_PROCESS];

    // Элементы, к которым можно прикрепить ссылку.
    public static readonly IReadOnlyCollection<string> CanAttachReference =
        [BusinessLayer.BUSINESS_PROCESS];
    
    /// <summary>
    /// Assigned in the static constructor and read through CanHaveInnerNodes. It holds every layer
    /// key except OtherLayer's a_and and a_or, which is 60 of the 62, as an array.
    /// </summary>
    public static readonly Lazy<IReadOnlyCollection<string>> _canHaveInnerNodes;

    /// <summary>
    /// The first read runs the factory, which in turn forces the seven layer Lazies it draws on.
    /// </summary>
    public static IReadOnlyCollection<string> CanHaveInnerNodes => _canHaveInnerNodes.Value;
    
    /// <summary>
    /// Only creates the Lazy wrappers, and no reflection runs here. A wrong nested class name
    /// therefore surfaces on first access to that layer, not when the type loads. The Lazy(Func)
    /// constructor uses ExecutionAndPublication mode, so each factory runs once even under
    /// concurrent first reads, and an exception thrown by a factory is cached and rethrown on every
    /// later access.
    /// </summary>
    static ArchimateElements()
    {
        // nameof ties the lookup string to the nested class, so renaming the class cannot leave a
        // stale name here.
        _businessLayerElements = new Lazy<IEnumerable<string>>(() => GetConstantValues(nameof(BusinessLayer)));
        _strategyLayerElements = new Lazy<IEnumerable<string>>(() => GetConstantValues(nameof(StrategyLayer)));
        _appLayerElements = new Lazy<IEnumerable<string>>(() => GetConstantValues(nameof(AppLayer)));
        _implementationAndMigrationLayerElements = new Lazy<IEnumerable<string>>(() =>
            GetConstantValues(nameof(ImplementationAndMigrationLayer)));
        _technologyAndPhysicalLayerElements = new Lazy<IEnumerable<string>>(() =>
            GetConstantValues(nameof(TechnologyAndPhysicalLayer)));
        _motivationLayerElements = new Lazy<IEnumerable<string>>(() => GetConstantValues(nameof(MotivationLayer)));
        _compositeLayerElements = new Lazy<IEnumerable<string>>(() => GetConstantValues(nameof(CompositeLayer)));
        _otherLayerElements = new Lazy<IEnumerable<string>>(() => GetConstantValues(nameof(OtherLayer)));
        
        // The union of all eight layers, OtherLayer included, which gives 62 keys. The HashSet
        // drops any string that appears twice, and unlike the per-layer values it is materialized
        // once.
        _allElements = new Lazy<IEnumerable<string>>(() => new HashSet<string>(_businessLayerElements.Value)
            .AddRange(_strategyLayerElements.Value)
            .AddRange(_appLayerElements.Value)
            .AddRange(_implementationAndMigrationLayerElements.Value)
            .AddRange(_technologyAndPhysicalLayerElements.Value)
            .AddRange(_motivationLayerElements.Value)
            .AddRange(_compositeLayerElements.Value)
            .AddRange(_otherLayerElements.Value));
            
        // The same union as _allElements but without OtherLayer, copied to an array. IsResizable
        // rebuilds this exact set on every call.
        _canHaveInnerNodes = new Lazy<IReadOnlyCollection<string>>(() => new HashSet<string>(_businessLayerElements.Value)
            .AddRange(_strategyLayerElements.Value)
            .AddRange(_appLayerElements.Value)
            .AddRange(_implementationAndMigrationLayerElements.Value)
            .AddRange(_technologyAndPhysicalLayerElements.Value)
            .AddRange(_motivationLayerElements.Value)
            .AddRange(_compositeLayerElements.Value)
            .ToArray());
    }
    
    /// <summary>
    /// A plain mutable Dictionary that starts empty, so any entries callers add are shared across
    /// the whole process.
    /// </summary>
    public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = new();

    private static readonly Lazy<IEnumerable<string>> _allElements;
    
    /// <summary>
    /// Each holds the deferred query returned by GetConstantValues, not a list. The field array is
    /// fetched once, but every enumeration reruns the string-type filter and calls GetValue for
    /// each field.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _businessLayerElements;
    private static readonly Lazy<IEnumerable<string>> _strategyLayerElements;
    private static readonly Lazy<IEnumerable<string>> _appLayerElements;
    private static readonly Lazy<IEnumerable<string>> _implementationAndMigrationLayerElements;
    private static readonly Lazy<IEnumerable<string>> _technologyAndPhysicalLayerElements;
    private static readonly Lazy<IEnumerable<string>> _motivationLayerElements;
    private static readonly Lazy<IEnumerable<string>> _compositeLayerElements;
    private static readonly Lazy<IEnumerable<string>> _otherLayerElements;
    
    /// <summary>
    /// Exposes the HashSet built by _allElements, which callers see only as IEnumerable.
    /// </summary>
    public static IEnumerable<string> AllElements => _allElements.Value;
    
    /// <summary>
    /// Each read forces the matching Lazy, and the first read triggers the reflection lookup for
    /// that nested class.
    /// </summary>
    private static IEnumerable<string> BusinessLayerElements => _businessLayerElements.Value;
    private static IEnumerable<string> StrategyLayerElements => _strategyLayerElements.Value;
    private static IEnumerable<string> AppLayerElements => _appLayerElements.Value;
    private static IEnumerable<string> ImplementationAndMigrationLayerElements => _implementationAndMigrationLayerElements.Value;
    private static IEnumerable<string> TechnologyAndPhysicalLayerElements => _technologyAndPhysicalLayerElements.Value;
    private static IEnumerable<string> MotivationLayerElements => _motivationLayerElements.Value;
    private static IEnumerable<string> CompositeLayerElements => _compositeLayerElements.Value;
    private static IEnumerable<string> OtherLayerElements => _otherLayerElements.Value;
    
    /// <summary>
    /// Builds a fresh set from seven layer lists on every call and then tests membership, so the
    /// answer matches CanHaveInnerNodes. For example, business_process gives true. a_or gives false
    /// because OtherLayer is left out, and any string not defined as a constant also gives false.
    /// </summary>
    public static bool IsResizable(string type) => BusinessLayerElements.ToHashSet()
        .AddRange(StrategyLayerElements)
        .AddRange(AppLayerElements)
        .AddRange(ImplementationAndMigrationLayerElements)
        .AddRange(TechnologyAndPhysicalLayerElements)
        .AddRange(MotivationLayerElements)
        .AddRange(CompositeLayerElements)
        .Contains(type);

    /// <summary>
    /// Returns the values of every public static string field of the named public nested class.
    /// Const fields count because constants are static literal fields, and the FieldType test drops
    /// fields of other types. The nested type and its fields are looked up at call time, while the
    /// filter and GetValue run again each time the result is enumerated.
    /// </summary>
    private static IEnumerable<string> GetConstantValues(string? className = null)
    {
        var type = typeof(ArchimateElements);

        // With no name, the search stays on ArchimateElements itself. None of its shown public
        // static fields are strings, so the result would be empty.
        if (className != null)
        {
            type = type.GetNestedType(className); // Public is required
        }

        // GetNestedType returns null when no public nested class has the given name, and that case
        // becomes this ArgumentException.
        if (type == null)
        {
            throw new ArgumentException($"Class {className} not found in DragonElements.");
        }

        var constants = type.GetFields(System.Reflection.BindingFlags.Public | 
                                              System.Reflection.BindingFlags.Static)
            .Where(x => x.FieldType == typeof(string));

        // GetValue(null) works because the fields are static. The ! only silences the nullable
        // warning on the cast.
        return constants.Select(field => (string)field.GetValue(null))!;
    }
    
    /// <summary>
    /// Returns the Russian layer name for a key together with an empty subtype, since SubTypeNode
    /// is empty on every path. Layers are tested in the order written and the first match wins. All
    /// current keys are distinct across layers, so the order only matters if a key is ever
    /// repeated. Example: a_grouping fails the business check, then matches CompositeLayer and
    /// gives ("Композитные элементы", ""). Each Contains enumerates a reflected query, so an
    /// unknown key walks all eight layers before falling through to ("", "").
    /// </summary>
    public static (string NodeType, string SubTypeNode) GetTypeAndSubTypeElements(string elementName)
    {
        if (BusinessLayerElements.Contains(elementName)) return ("Бизнес-слой", "");
        if (CompositeLayerElements.Contains(elementName)) return ("Композитные элементы", "");
        if (AppLayerElements.Contains(elementName)) return ("Слой приложений", "");
        if (TechnologyAndPhysicalLayerElements.Contains(elementName)) return ("Технологический слой", "");
        if (MotivationLayerElements.Contains(elementName)) return ("Мотивация", "");
        if (ImplementationAndMigrationLayerElements.Contains(elementName)) return ("Слой миграции и реализации", "");
        if (StrategyLayerElements.Contains(elementName)) return ("Стратегический слой", "");
        if (OtherLayerElements.Contains(elementName)) return ("Дополнительные элементы", "");

        return ("", "");
    }
    
    /// <summary>
    /// Every public const string here is picked up by reflection into AppLayerElements, so adding
    /// one needs only a matching line in DISPLAY_NAME_BY_NAME.
    /// </summary>
    public static class AppLayer
    {
        public const string APP_COMPONENT = "app_component";
        public const string APP_COLLABORATION = "app_collaboration";
        public const string APP_INTERFACE = "app_interface";
        public const string APP_FUNCTION = "app_function";
        public const string APP_INTERACTION = "app_interaction";
        public const string APP_PROCESS = "app_process";
        public const string APP_EVENT = "app_event";
        public const string APP_SERVICE = "app_service";
        public const string APP_OBJECT = "app_object";
    }
    
    /// <summary>
    /// Checked first in GetTypeAndSubTypeElements. BUSINESS_PROCESS is the only key in
    /// CanHaveChildProcesses and in CanAttachReference.
    /// </summary>
    public static class BusinessLayer
    {
        public const string BUSINESS_ACTOR = "business_actor";
        public const string BUSINESS_ROLE = "business_role";
        public const string BUSINESS_COLLABORATION = "business_collaboration";
        public const string BUSINESS_INTERFACE = "business_interface";
        public const string BUSINESS_PROCESS = "business_process";
        public const string BUSINESS_FUNCTION = "business_function";
        public const string BUSINESS_INTERACTION = "business_interaction";
        public const string BUSINESS_EVENT = "business_event";
        public const string BUSINESS_SERVICE = "business_service";
        public const string BUSINESS_OBJECT = "business_object";
        public const string BUSINESS_CONTRACT = "business_contract";
        public const string BUSINESS_REPRESENTATION = "business_representation";
        public const string BUSINESS_PRODUCT = "business_product";
    }
    
    /// <summary>
    /// Its two keys are checked second in GetTypeAndSubTypeElements, right after BusinessLayer.
    /// </summary>
    public static class CompositeLayer
    {
        public const string A_LOCATION = "a_location";
        public const string A_GROUPING = "a_grouping";
    }
    
    public static class ImplementationAndMigrationLayer
    {
        public const string IMPL_WORK_PACKAGE = "impl_work_package";
        public const string IMPL_DELIVERABLE = "impl_deliverable";
        public const string IMPL_IMPLEMENTATION_EVENT = "impl_implementation_event";
        public const string IMPL_PLATEAU = "impl_plateau";
        public const string IMPL_GAP = "impl_gap";
    }
    
    public static class MotivationLayer
    {
        public const string MOTIVATION_STAKEHOLDER = "motivation_stakeholder";
        public const string MOTIVATION_DRIVER = "motivation_driver";
        public const string MOTIVATION_ASSESSMENT = "motivation_assessment";
        public const string MOTIVATION_GOAL = "motivation_goal";
        public const string MOTIVATION_OUTCOME = "motivation_outcome";
        public const string MOTIVATION_PRINCIPLE = "motivation_principle";
        public const string MOTIVATION_REQUIREMENT = "motivation_requirement";
        public const string MOTIVATION_CONSTRAINT = "motivation_constraint";
        public const string MOTIVATION_MEANING = "motivation_meaning";
        public const string MOTIVATION_VALUE = "motivation_value";
    }
    
    /// <summary>
    /// The only layer left out of CanHaveInnerNodes and IsResizable. It still belongs to
    /// AllElements and has display names.
    /// </summary>
    public static class OtherLayer
    {
        public const string A_OR = "a_or";
        public const string A_AND = "a_and";
    }
    
    public static class StrategyLayer
    {
        public const string STRATEGY_RESOURCE = "strategy_resource";
        public const string STRATEGY_CAPABILITY = "strategy_capability";
        public const string STRATEGY_VALUE_STREAM = "strategy_value_stream";
        public const string STRATEGY_COURSE_OF_ACTION = "strategy_course_of_action";
    }
    
    /// <summary>
    /// With 17 keys this is the largest layer, and it is tested fourth in
    /// GetTypeAndSubTypeElements.
    /// </summary>
    public static class TechnologyAndPhysicalLayer
    {
        public const string TECHNO_NODE = "techno_node";
        public const string TECHNO_DEVICE = "techno_device";
        public const string TECHNO_SYSTEM_PO = "techno_system_po";
        public const string TECHNO_COLLABORATION = "techno_collaboration";
        public const string TECHNO_INTERFACE = "techno_interface";
        public const string TECHNO_PATH = "techno_path";
        public const string TECHNO_COMMUNICATION_NETWORK = "techno_communication_network";
        public const string TECHNO_FUNCTION = "techno_function";
        public const string TECHNO_PROCESS = "techno_process";
        public const string TECHNO_INTERACTION = "techno_interaction";
        public const string TECHNO_EVENT = "techno_event";
        public const string TECHNO_SERVICE = "techno_service";
        public const string TECHNO_ARTIFACT = "techno_artifact";
        public const string TECHNO_EQUIPMENT = "techno_equipment";
        public const string TECHNO_FACILITY = "techno_facility";
        public const string TECHNO_DISTRIBUTION_NETWORK = "techno_distribution_network";
        public const string TECHNO_MATERIAL = "techno_material";
    }
}
