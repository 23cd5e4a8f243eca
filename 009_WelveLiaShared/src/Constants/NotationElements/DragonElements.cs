/*
 * Lists the DRAGON element keys, with a Russian label for each of the 24. AllElements is gathered
 * by reflection over the public static string fields. The keys are plain lowercase words without a
 * notation prefix, and the junction and arrow_loop values match literals in
 * NotationElementVisibility's hidden list.
 */
using System.Collections.Frozen;
using System.Reflection;
using WelveLia.Shared.Extensions;

namespace WelveLia.Shared.Constants.NotationElements;

public static class DragonElements
{
    public const string HEADER = "header";
    public const string FOOTER = "footer";
    public const string ACTION = "action";
    public const string QUESTION = "question";
    public const string CHOICE = "choice";
    public const string VARIANT = "variant";
    public const string BRANCH = "branch";
    public const string ADDRESS = "address";
    public const string INSERTION = "insertion";
    public const string SHELF = "shelf";
    public const string ADDITIONAL_PARAMETER = "additional_parameter";
    public const string LOOP_START = "loop_start";
    public const string LOOP_END = "loop_end";
    public const string OPERATION_INPUT = "operation_input";
    public const string OPERATION_OUTPUT = "operation_output";
    public const string OPERATION_SIMPLE_INPUT = "operation_simple_input";
    public const string OPERATION_SIMPLE_OUTPUT = "operation_simple_output";
    public const string PAUSE = "pause";
    public const string TIMER = "timer";
    public const string DURATION = "duration";
    public const string PARALLEL_PROCESS = "parallel_process";
    public const string ARROW_LOOP = "arrow_loop";
    public const string COMMENT = "comment";
    public const string JUNCTION = "junction";


    /// <summary>
    /// Covers all 24 constants. Because the initializer calls Add, a duplicate key would fail the
    /// class's static initialization.
    /// </summary>
    public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
    {
        {HEADER, "Заголовок"},
        {FOOTER, "Конец"},
        {ACTION, "Действие"},
        {QUESTION, "Вопрос"},
        {CHOICE, "Выбор"},
        {VARIANT, "Вариант"},
        {BRANCH, "Ветка"},
        {ADDRESS, "Адрес"},
        {INSERTION, "Вставка"},
        {SHELF, "Полка"},
        {ADDITIONAL_PARAMETER, "Формальные параметры"},
        {LOOP_START, "Начало цикла ДЛЯ"},
        {LOOP_END, "Конец цикла ДЛЯ"},
        {OPERATION_OUTPUT, "Вывод"},
        {OPERATION_SIMPLE_OUTPUT, "Простой вывод"},
        {OPERATION_INPUT, "Ввод"},
        {OPERATION_SIMPLE_INPUT, "Простой ввод"},
        {PAUSE, "Пауза"},
        {TIMER, "Таймер"},
        {DURATION, "Время"},
        {PARALLEL_PROCESS, "Параллельный процесс"},
        {COMMENT, "Комментарий"},
        {JUNCTION, "Соединение"},
        {ARROW_LOOP, "Соединение цикла"},
    }.ToFrozenDictionary();
    
    /// <summary>
    /// Holds HEADER and FOOTER. Its type is string[], not string, so GetConstantValues does not
    /// include it in AllElements.
    /// </summary>
    public static string[] NOT_AVAILABLE_FOR_EDIT_PROPERTIES = [HEADER, FOOTER];
    
    private static readonly Lazy<IEnumerable<string>> _allElements = new(() => GetConstantValues());
    public static IEnumerable<string> AllElements => _allElements.Value;

    /// <summary>
    /// Empty, so no DRAGON type can hold child processes. This class is not among those merged by
    /// NotationsElements.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = [];
    
    /// <summary>
    /// Empty, so no DRAGON type has a default property template.
    /// </summary>
    public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = new();
    
    /// <summary>
    /// Unlike the sibling classes, the type starts as DragonElements and is swapped for the nested
    /// class only when className is given. GetNestedType returns null for an unknown name, and the
    /// check below then throws. The result is a deferred query over the string fields, so the 24
    /// keys are read again on each enumeration.
    /// </summary>
    private static IEnumerable<string> GetConstantValues(string? className = null)
    {
        // Поиск типа со всеми константами: либо данный класс,
        // либо вложенный в него класс с переданным className
        var type = typeof(DragonElements);
        if (className != null)
        {
            type = type.GetNestedType(className);
        }
    
        if (type == null)
        {
            throw new ArgumentException($"Class {className} not found in DragonElements.");
        }
    
        // Получение всех полей типа
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Static);
        var constants = fields
            .Where(x => x.FieldType == typeof(string))
            .Select(field => (string?) field.GetValue(null));
    
        return constants;
    }
    
    public static (string, string) GetTypeAndSubTypeElements(string? elementName)
    {
        return ("", "");
    }
}
