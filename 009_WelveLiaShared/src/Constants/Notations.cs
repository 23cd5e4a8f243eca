/*
 * Holds the notation identifiers and routes each per-notation lookup, such as element lists,
 * display names, child-capable elements, element type and subtype, and default element and
 * connector properties, to that notation's element class. GetDefaultProperties copies a notation's
 * element template and then walks GetElements so that each listed element carries
 * system_process_time. Most lookups throw ArgumentOutOfRangeException for an unknown identifier,
 * GetName throws a plain Exception, and GetDefaultConnectorProperties returns an empty dictionary
 * instead. Connectors lists each notation's connector choices as a label, a sort order in steps of
 * ten and a ConnectionType, and it has no entry for dragon.
 */
#nullable disable
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Constants.NotationElements.Uml;
using WelveLia.Shared.Enums;
using System.Collections.Frozen;

namespace WelveLia.Shared.Constants;

/// <summary>
/// Every switch in this class matches the exact lowercase constants, so an input such as "BPMN"
/// falls to the default branch; only IsActiveByDefault lowercases its argument before comparing.
/// </summary>
public static class Notations
{
    /// <summary>
    /// These values serve as the switch labels below and are repeated as literal keys in
    /// Connectors, so a changed value must be changed in both places or Connectors keeps the old
    /// key.
    /// </summary>
    public const string BPMN = "bpmn";
    public const string WORKFLOW = "workflow";
    public const string VAD = "vad";
    public const string EPC = "epc";
    public const string DRAGON = "dragon";
    public const string ARCHIMATE = "archimate";
    public const string DFD = "dfd";
    /// <summary>
    /// The UML identifiers contain an underscore, and GetName returns them unchanged as their
    /// label.
    /// </summary>
    public const string UML_DEPLOYMENT = "uml_deployment";
    public const string UML_COMPONENT = "uml_component";
    public const string C4 = "c4";

    /// <summary>
    /// Turns an identifier into a label, for example "bpmn" into "BPMN" and "archimate" into
    /// "ArchiMate"; the switch is case-sensitive, so "Bpmn" reaches the default branch and throws.
    /// </summary>
    public static string GetName(string notation)
    {
        string name;
        switch (notation)
        {
            case BPMN:
                name = "BPMN";
                break;
            case WORKFLOW:
                name = "Workflow";
                break;
            case VAD:
                name = "VAD";
                break;
            case EPC:
                name = "EPC";
                break;
            // Dragon, both UML notations and C4 return their identifier as is, while the other six
            // get a capitalised label.
            case DRAGON:
                name = "dragon";
                break;
            case ARCHIMATE:
                name = "ArchiMate";
                break;
            case DFD:
                name = "DFD";
                break;
            case UML_DEPLOYMENT:
                name = "uml_deployment";
                break;
            case UML_COMPONENT:
                name = "uml_component";
                break;
            case C4:
                name = "c4";
                break;
            default:
                // This is a plain Exception rather than ArgumentOutOfRangeException, so a caller
                // that catches only the latter from the other lookups will not catch this one.
                throw new Exception("No matching of the notation name was found");
        }
        return name;
    }
    /// <summary>
    /// Проверяет, является ли нотация нотацией по умолчанию.
    /// </summary>
    /// <param name="notation"></param>
    /// <returns></returns>
    public static bool IsActiveByDefault(string notation) => new List<string>() { BPMN, WORKFLOW, EPC, VAD }.Contains(notation.ToLower());
    
    /// <summary>
    /// Возвращает список всех нотаций.
    /// </summary>
    /// <returns></returns>
    public static IReadOnlyList<string> GetAll() 
    {
        // A new list is built on each call, in a fixed order that differs from the declaration
        // order: UML_COMPONENT comes before UML_DEPLOYMENT.
        return new List<string>() { BPMN, WORKFLOW, VAD, EPC, DRAGON, ARCHIMATE, DFD, UML_COMPONENT, UML_DEPLOYMENT, C4};
    }
    /// <summary>
    /// Возвращает свойства элементов по умолчанию для нотации.
    /// </summary>
    /// <param name="notationName">Название нотации.</param>
    /// <returns>Свойства элементов по умолчанию.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static Dictionary<string, string[]> GetDefaultProperties(string notationName)
    {

        // Picks the notation's element property template; an unknown identifier throws here,
        // before GetElements is reached.
        var defaultPropertyTemplate = (notationName switch
        {

            WORKFLOW => WorkflowElements.GetDefaultPropertyTemplate,
            VAD => VadElements.GetDefaultPropertyTemplate,
            EPC => EpcElements.GetDefaultPropertyTemplate,
            BPMN => BpmnElements.GetDefaultPropertyTemplate,
            DRAGON => DragonElements.GetDefaultPropertyTemplate,
            ARCHIMATE => ArchimateElements.GetDefaultPropertyTemplate,
            DFD => DfdElements.GetDefaultPropertyTemplate,
            UML_COMPONENT => UmlComponentsElements.GetDefaultPropertyTemplate,
            UML_DEPLOYMENT => UmlDeploymentElements.GetDefaultPropertyTemplate,
            C4 => C4Elements.GetDefaultPropertyTemplate,
            _ => throw new ArgumentOutOfRangeException(nameof(notationName), notationName, null)
        });

        // Copies the template into a new dictionary so that adding or replacing entries below
        // leaves the notation's own template unchanged; the arrays are still shared with it, which
        // is why entries are replaced with new arrays instead of being altered in place.
        Dictionary<string, string[]> templates = new Dictionary<string, string[]>(defaultPropertyTemplate);

        // Walks the full element list of the notation, so elements missing from the template also
        // get an entry; for example, with a template {A: [system_description]} and elements A and
        // B, the result is A: [system_description, system_process_time] and B:
        // [system_process_time].
        foreach (var element in GetElements(notationName))
        {
            // Добавляем system_process_time во все свойства элементов
            if (templates.TryGetValue(element, out var properties))
            {
                // Guards against a duplicate when the template already lists the process time
                // property, in which case that entry stays exactly as copied.
                if (!properties.Contains(DefaultPropertyTemplates.PROCESS_TIME))
                {
                    // The spread builds a new array with the process time appended last, keeping
                    // the template's own property order before it.
                    templates[element] = [.. properties, DefaultPropertyTemplates.PROCESS_TIME];
                }
            }
            else
            {
                // Elements with no template entry get the process time property alone.
                templates[element] = [DefaultPropertyTemplates.PROCESS_TIME];
            }
        }
        // Template keys that GetElements does not list are returned as copied, without the process
        // time property added.
        return templates;
    }

    /// <summary>
    /// Возвращает свойства коннекторов по умолчанию для нотации.
    /// </summary>
    /// <param name="notationName">Название нотации.</param>
    /// <returns>Свойства элементов по умолчанию.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static Dictionary<ConnectionType, string[]> GetDefaultConnectorProperties(string notationName)
    {
        // Only BPMN, C4 and Workflow have connector templates; every other identifier, including
        // an unknown one, yields an empty dictionary from the collection expression instead of
        // throwing.
        var defaultPropertyTemplate = (notationName switch
        {
            BPMN => BpmnElements.GetDefaultConnectorPropertyTemplate,
            C4 => C4Elements.GetDefaultConnectorPropertyTemplate,
            WORKFLOW => WorkflowElements.GetDefaultConnectorPropertyTemplate,
            _ => [],
        });

        // Unlike GetDefaultProperties, this method neither copies the template nor adds
        // system_process_time, so the caller gets whatever the template member returns.
        return defaultPropertyTemplate;
    }

    /// <summary>
    /// Возвращает коллекцию всех элементов указанной нотации.
    /// </summary>
    /// <param name="notationName">Название нотации.</param>
    /// <returns>Коллекция элементов.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static IEnumerable<string> GetElements(string notationName) => notationName switch
    {
        WORKFLOW => WorkflowElements.AllElements,
        VAD => VadElements.AllElements,
        EPC => EpcElements.AllElements,
        BPMN => BpmnElements.AllElements,
        DRAGON => DragonElements.AllElements,
        ARCHIMATE => ArchimateElements.AllElements,
        DFD => DfdElements.AllElements,
        UML_COMPONENT => UmlComponentsElements.AllElements,
        UML_DEPLOYMENT => UmlDeploymentElements.AllElements,
        C4 => C4Elements.AllElements,
        _ => throw new ArgumentOutOfRangeException(nameof(notationName), notationName, null)
    };

    /// <summary>
    /// Возвращает словарь отображаемых имен элементов для указанной нотации.
    /// </summary>
    /// <param name="notationName">Название нотации.</param>
    /// <returns>Словарь отображаемых имен элементов.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static FrozenDictionary<string, string> GetElementDisplayNames(string notationName) => notationName switch
    {
        WORKFLOW => WorkflowElements.DISPLAY_NAME_BY_NAME,
        VAD => VadElements.DISPLAY_NAME_BY_NAME,
        EPC => EpcElements.DISPLAY_NAME_BY_NAME,
        BPMN => BpmnElements.DISPLAY_NAME_BY_NAME,
        DRAGON => DragonElements.DISPLAY_NAME_BY_NAME,
        ARCHIMATE => ArchimateElements.DISPLAY_NAME_BY_NAME,
        DFD => DfdElements.DISPLAY_NAME_BY_NAME,
        UML_COMPONENT => UmlComponentsElements.DISPLAY_NAME_BY_NAME,
        UML_DEPLOYMENT => UmlDeploymentElements.DISPLAY_NAME_BY_NAME,
        C4 => C4Elements.DISPLAY_NAME_BY_NAME,
        _ => throw new ArgumentOutOfRangeException(nameof(notationName), notationName, null)
    };

    /// <summary>
    /// Возвращает коллекцию элементов, которые могут иметь дочерние элементы.
    /// </summary>
    /// <param name="notationName">Название нотации.</param>
    /// <returns>Коллекция_элементов.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static IReadOnlyCollection<string> GetElementsCanHaveChilds(string notationName) => notationName switch
    {
        WORKFLOW => WorkflowElements.CanHaveChildProcesses,
        VAD => VadElements.CanHaveChildProcesses,
        EPC => EpcElements.CanHaveChildProcesses,
        BPMN => BpmnElements.CanHaveChildProcesses,
        DRAGON => DragonElements.CanHaveChildProcesses,
        ARCHIMATE => ArchimateElements.CanHaveChildProcesses,
        DFD => DfdElements.CanHaveChildProcesses,
        UML_COMPONENT => UmlComponentsElements.CanHaveChildProcesses,
        UML_DEPLOYMENT => UmlDeploymentElements.CanHaveChildProcesses,
        C4 => C4Elements.CanHaveChildProcesses,
        _ => throw new ArgumentOutOfRangeException(nameof(notationName), notationName, null)
    };

    /// <summary>
    /// Возвращает тип элемента и подтип (если есть) для указанной нотации и имени элемента.
    /// </summary>
    /// <param name="notationName">Название нотации.</param>
    /// <param name="elementName">Имя элемента.</param>
    /// <returns>Кортеж, содержащий тип элемента и подтип (если есть).</returns>
    public static (string type, string subType) GetTypeAndSubTypeElements(string notationName, string elementName)
    {
        BpmnElements.GetTypeAndSubTypeElements(notationName);
        // Dispatches the element name to the notation's element class; an unknown identifier
        // throws ArgumentOutOfRangeException.
        return notationName switch
        {
            WORKFLOW => WorkflowElements.GetTypeAndSubTypeElements(elementName),
            VAD => VadElements.GetTypeAndSubTypeElements(elementName),
            EPC => EpcElements.GetTypeAndSubTypeElements(elementName),
            BPMN => BpmnElements.GetTypeAndSubTypeElements(elementName),
            DRAGON => DragonElements.GetTypeAndSubTypeElements(elementName),
            ARCHIMATE => ArchimateElements.GetTypeAndSubTypeElements(elementName),
            DFD => DfdElements.GetTypeAndSubTypeElements(elementName),
            UML_COMPONENT => UmlComponentsElements.GetTypeAndSubTypeElements(elementName),
            UML_DEPLOYMENT => UmlDeploymentElements.GetTypeAndSubTypeElements(elementName),
            C4 => C4Elements.GetTypeAndSubTypeElements(elementName),
            _ => throw new ArgumentOutOfRangeException(nameof(notationName), notationName, null)
        };
    }
    /// <summary>
    /// Варианты ссылок для разных нотаций.
    /// </summary>
    public static readonly Dictionary<string, (string description, uint order, ConnectionType type)[]> Connectors =
        new()
        {
            ["bpmn"] = [
                ("Стандартная", 10, ConnectionType.Default),
                ("Ассоциация", 20, ConnectionType.Association),
                ("Поток сообщений", 30, ConnectionType.MessageFlow),
                ("Поток управления по умолчанию", 40, ConnectionType.DefaultSequenceFlow),
                ("Условный поток управления", 50, ConnectionType.ConditionalSequenceFlow),
                ],
            ["workflow"] = [
                ("Стандартная", 10, ConnectionType.Default),
                ("Пунктирная", 20, ConnectionType.Flow)
            ],
            ["epc"] = [
                ("Стандартная", 10, ConnectionType.Default),
            ],
            ["vad"] = [
                ("Стандартная", 10, ConnectionType.Default),
            ],
            ["archimate"] = [
                ("Ассоциация", 10, ConnectionType.ArchimateAssociation),
                ("Композиция", 20, ConnectionType.Composition),
                ("Агрегация", 30, ConnectionType.Aggregation),
                ("Назначение", 40, ConnectionType.Assignment),
                ("Реализация", 50, ConnectionType.Realization),
                ("Обслуживание", 60, ConnectionType.Serving),
                ("Доступ", 70, ConnectionType.Access),
                ("Влияние", 80, ConnectionType.Influence),
                ("Триггер", 90, ConnectionType.Triggering),
                ("Поток", 100, ConnectionType.Flow),
                ("Специализация", 110, ConnectionType.Specialization)
            ],
            ["dfd"] = [
                ("Стандартная", 10, ConnectionType.Default)
            ],
            ["uml_component"] = [
                ("Сборный коннектор", 10, ConnectionType.Assembled),
                ("Делегировать", 20, ConnectionType.Delegate),
                ("Ассоциация", 30, ConnectionType.UmlAssociation),
                ("Реализация", 40, ConnectionType.UmlRealization),
                ("Обобщение", 50, ConnectionType.Generalization)
            ],
            ["uml_deployment"] = [
                ("Ассоциация", 10, ConnectionType.UmlAssociation),
                ("Путь коммуникации", 20, ConnectionType.CommunicationPath),
                ("Обобщение", 30, ConnectionType.Generalization),
                ("Реализация", 40, ConnectionType.UmlRealization),
                ("Зависимость", 50, ConnectionType.Dependency),
                ("Развертывание", 60, ConnectionType.Deployment),
                ("Манифестация", 70, ConnectionType.Manifestation),
            ],
            ["c4"] = [
                ("Ассоциация", 10, ConnectionType.StraightFlow)
            ]
        };
}
