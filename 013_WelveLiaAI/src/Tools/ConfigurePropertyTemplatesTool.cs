/*
 * Exposes a project's property-template configuration to an AI chat model as four callable
 * functions: read the existing templates and simple types, list a notation's elements, create a
 * template, and bind templates to elements at one decomposition level. Every function opens its
 * own DI scope, resolves IPropertyConfigService from it and returns a readable Russian string
 * rather than throwing, so failures reach the model as text. The two mutating functions re-read
 * the configuration first and check every requested name against it.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Services;

namespace WelveLia.AI.Tools;

public sealed class ConfigurePropertyTemplatesTool
{
    /// <summary>
    /// The root provider is kept rather than the service itself, so each tool call gets a fresh
    /// scope and its scoped dependencies are disposed when that call ends.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public ConfigurePropertyTemplatesTool(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// AIFunctionFactory builds each function's schema from the method signature and its
    /// Description attributes, so those texts are what the model reads. The sequence is lazy, and
    /// every enumeration calls Create again and yields new tool instances.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(GetPropertyConfig);
        yield return AIFunctionFactory.Create(ListNotationElements);
        yield return AIFunctionFactory.Create(CreatePropertyTemplate);
        yield return AIFunctionFactory.Create(BindPropertyTemplates);
    }

    [Description("Получить шаблоны свойств проекта и доступные простые типы свойств. Вызови ПЕРВЫМ перед созданием или привязкой свойств.")]
    public async Task<string> GetPropertyConfig(CancellationToken cancellationToken = default)
    {
        try
        {
            // await using disposes the scope, and with it the resolved service, after the reply
            // string is built, on the error path as well.
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IPropertyConfigService>();
            var config = await configService.GetPropertyConfigAsync(cancellationToken);

            // Each template becomes one bullet showing display name, technical name and type name;
            // an empty list gets a placeholder line so the section is never blank.
            var templates = config.Templates.Count > 0
                ? string.Join("\n", config.Templates.Select(template =>
                    $"  • «{template.DisplayName}» (тех. имя: {template.Name}, тип: {template.TypeName})"))
                : "  (шаблонов свойств пока нет)";

            var types = config.Types.Count > 0
                ? string.Join(", ", config.Types.Select(type => type.Name))
                : "нет доступных типов";

            return $"Шаблоны свойств проекта:\r\n{templates}\r\n\r\nДоступные типы для создания шаблона: {types}";
        }
        catch (Exception exception)
        {
            // Any exception, including a cancellation, is reported with only its message under a
            // fixed prefix.
            return $"Ошибка получения шаблонов свойств: {exception.Message}";
        }
    }

    [Description("Показать элементы нотации: их имена, на каких уровнях они активны и какие шаблоны свойств уже привязаны.")]
    public async Task<string> ListNotationElements(
        [Description("Название нотации (например: 'BPMN', 'VAD', 'EPC').")] string notationName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IPropertyConfigService>();
            var elements = await configService.GetNotationElementsAsync(notationName, cancellationToken);

            if (elements.Count == 0)
            {
                return $"В нотации «{notationName}» нет элементов.";
            }

            var lines = elements.Select(element =>
            {
                // Levels and bound template names fall back to a dash and "нет" respectively, so
                // every bullet keeps the same shape.
                var levels = element.ActiveLevelNumbers.Count > 0
                    ? string.Join(", ", element.ActiveLevelNumbers)
                    : "—";
                var properties = element.BoundTemplateNames.Count > 0
                    ? string.Join(", ", element.BoundTemplateNames)
                    : "нет";
                return $"  • «{element.DisplayName}» (имя: {element.Name}); уровни: {levels}; свойства: {properties}";
            });

            return $"Элементы нотации «{notationName}»:\r\n{string.Join("\n", lines)}";
        }
        catch (Exception exception)
        {
            return $"Ошибка получения элементов нотации: {exception.Message}";
        }
    }

    [Description("Создать новый шаблон свойства простого типа. Перед вызовом получи список типов через GetPropertyConfig.")]
    public async Task<string> CreatePropertyTemplate(
        [Description("Отображаемое название свойства (например: 'Ответственный', 'Длительность').")] string displayName,
        [Description("Название типа свойства из списка GetPropertyConfig (например: 'Строка', 'Число').")] string typeName,
        [Description("Техническое имя (латиница, без пробелов). Если пусто — будет сгенерировано автоматически.")] string technicalName = "",
        [Description("Обязательно ли свойство для заполнения.")] bool isRequired = false,
        [Description("Разрешить ли несколько значений у свойства.")] bool isMulti = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IPropertyConfigService>();

            var config = await configService.GetPropertyConfigAsync(cancellationToken);
            // Type matching ignores case, so "строка" matches "Строка"; on a miss the reply lists
            // all available type names so the model can retry with a valid one.
            var type = config.Types.FirstOrDefault(item => item.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            if (type is null)
            {
                return $"Тип «{typeName}» не найден. Доступные типы: {string.Join(", ", config.Types.Select(item => item.Name))}";
            }

            // A blank or whitespace-only technical name is replaced by a generated one; otherwise
            // only surrounding whitespace is trimmed and the characters are not checked.
            var name = string.IsNullOrWhiteSpace(technicalName)
                ? GenerateTechnicalName()
                : technicalName.Trim();

            var input = new CreatePropertyTemplateInput
            {
                Name = name,
                DisplayName = displayName.Trim(),
                TypeId = type.Id,
                IsRequired = isRequired,
                IsMulti = isMulti
            };

            // The id returned by the service is echoed in the reply so the model can refer to the
            // new template.
            var id = await configService.CreatePropertyTemplateAsync(input, cancellationToken);
            return $"Шаблон свойства «{displayName}» (тип: {type.Name}) создан, id={id}.";
        }
        catch (AiAccessDeniedException exception)
        {
            // The access-denied message is passed through unchanged, without the generic prefix;
            // this clause has to precede the general Exception catch to be reachable.
            return exception.Message;
        }
        catch (Exception exception)
        {
            return $"Ошибка создания шаблона свойства: {exception.Message}";
        }
    }

    [Description("Массово привязать шаблоны свойств к элементам нотации на конкретном уровне. Привязанные свойства появляются у элементов этого типа на картах процессов.")]
    public async Task<string> BindPropertyTemplates(
        [Description("Название нотации (например: 'BPMN').")] string notationName,
        [Description("Номер уровня декомпозиции (нумерация с 1).")] int levelNumber,
        [Description("Названия шаблонов свойств через запятую. Получи список через GetPropertyConfig.")] string templateNames,
        [Description("Названия элементов нотации через запятую. Оставь пустым при applyToAllElements=true.")] string elementNames = "",
        [Description("true — привязать ко ВСЕМ элементам нотации, активным на уровне; false — только к перечисленным в elementNames.")] bool applyToAllElements = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IPropertyConfigService>();

            var config = await configService.GetPropertyConfigAsync(cancellationToken);
            var templateIds = new List<int>();
            var missingTemplates = new List<string>();
            // Each requested name matches a template by display name or technical name, ignoring
            // case, and the first match wins; "ответственный, prop_3f2a9c1e" resolves two ids if
            // both templates exist.
            foreach (var requested in SplitNames(templateNames))
            {
                var template = config.Templates.FirstOrDefault(item =>
                    item.DisplayName.Equals(requested, StringComparison.OrdinalIgnoreCase) ||
                    item.Name.Equals(requested, StringComparison.OrdinalIgnoreCase));
                if (template is not null)
                {
                    templateIds.Add(template.Id);
                }
                else
                {
                    missingTemplates.Add(requested);
                }
            }

            // Validation is all-or-nothing: one unknown name stops the call before anything is
            // written, and the reply lists every missing name plus all available display names.
            if (missingTemplates.Count > 0)
            {
                return $"Шаблоны свойств не найдены: {string.Join(", ", missingTemplates)}. " +
                       $"Доступные: {string.Join(", ", config.Templates.Select(item => item.DisplayName))}";
            }

            if (templateIds.Count == 0)
            {
                // Reached when templateNames is empty or holds only commas and spaces, since
                // SplitNames drops those entries.
                return "Укажи хотя бы один шаблон свойства.";
            }

            // Only elements whose active levels include levelNumber are candidates; the level is
            // not range-checked, so 0 or a level where the notation is off just produces the
            // message below.
            var elementsOnLevel = (await configService.GetNotationElementsAsync(notationName, cancellationToken))
                .Where(element => element.ActiveLevelNumbers.Contains(levelNumber))
                .ToList();

            if (elementsOnLevel.Count == 0)
            {
                return $"На уровне {levelNumber} нет активных элементов нотации «{notationName}». " +
                       "Проверь, что нотация включена на этом уровне.";
            }

            List<NotationElementInfo> targets;
            // With applyToAllElements true, elementNames is ignored entirely.
            if (applyToAllElements)
            {
                targets = elementsOnLevel;
            }
            else
            {
                var requestedElements = SplitNames(elementNames);
                if (requestedElements.Length == 0)
                {
                    return "Укажи элементы в elementNames или установи applyToAllElements=true.";
                }

                targets = [];
                var missingElements = new List<string>();
                foreach (var requested in requestedElements)
                {
                    // Element lookup mirrors the template lookup (technical or display name,
                    // ignoring case) but searches only the level's active elements, so an element
                    // that exists in the notation but is inactive on this level is reported as
                    // missing.
                    var element = elementsOnLevel.FirstOrDefault(item =>
                        item.Name.Equals(requested, StringComparison.OrdinalIgnoreCase) ||
                        item.DisplayName.Equals(requested, StringComparison.OrdinalIgnoreCase));
                    if (element is not null)
                    {
                        targets.Add(element);
                    }
                    else
                    {
                        missingElements.Add(requested);
                    }
                }

                // As with templates, a single missing element cancels the whole call before any
                // binding is written.
                if (missingElements.Count > 0)
                {
                    return $"Элементы не найдены на уровне {levelNumber}: {string.Join(", ", missingElements)}. " +
                           $"Доступные: {string.Join(", ", elementsOnLevel.Select(item => item.DisplayName))}";
                }
            }

            // One binding per target element, each carrying the full list of resolved template ids
            // for the same level; all of them go to the service in a single call.
            var bindings = targets.Select(element => new PropertyTemplateBindingInput
            {
                NotationElementId = element.Id,
                LevelNumber = levelNumber,
                BindTemplateIds = templateIds
            }).ToList();

            await configService.BindPropertyTemplatesAsync(bindings, cancellationToken);
            // The reported count is templateIds.Count, one entry per resolved requested name.
            return $"Привязано свойств: {templateIds.Count}. " +
                   $"Элементов нотации «{notationName}» на уровне {levelNumber}: {targets.Count} " +
                   $"({string.Join(", ", targets.Select(element => element.DisplayName))}).";
        }
        catch (AiAccessDeniedException exception)
        {
            return exception.Message;
        }
        catch (Exception exception)
        {
            return $"Ошибка привязки свойств: {exception.Message}";
        }
    }

    private static string[] SplitNames(string value)
    {
        // Splits on commas, dropping empty pieces and trimming whitespace: " A, ,B ," gives
        // ["A","B"], and an empty string gives an empty array.
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string GenerateTechnicalName()
    {
        // "prop_" plus the 32 hex digits of the "N" format is cut to 13 characters, leaving
        // "prop_" and the first 8 hex digits, such as prop_3f2a9c1e; the value is random and is
        // not checked against existing template names.
        return $"prop_{Guid.NewGuid():N}"[..13];
    }
}
