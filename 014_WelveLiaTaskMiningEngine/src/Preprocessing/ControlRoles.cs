namespace WelveLia.TaskMining.Engine.Preprocessing;

using System.Collections.Frozen;

/// <summary>
/// The role a captured control plays, read from the XPath the recording
/// system stored with it and, where the XPath names nothing conclusive,
/// from the control type it declared.
/// </summary>
/// <remarks>
/// The English names are internal and must not leak into emitted output.
/// </remarks>
internal static class ControlRoles
{
    /// <summary>
    /// These role names are what emitted output carries. The other roles appear as literals in both
    /// tables, so a rename must reach every entry that uses them.
    /// </summary>
    public const string Background = "фон";
    public const string Element = "элемент";
    public const string Field = "поле";

    private const string TypeIntoEvent = "typeinto";

    /// <summary>
    /// The role a captured control plays. A <c>typeinto</c> event is the
    /// control being written, so it is a field whatever the XPath says;
    /// otherwise the node the XPath ends on decides, and where the XPath
    /// names no node, the declared control type does.
    /// </summary>
    /// <param name="xpathSkeleton">XPath skeleton within a window.</param>
    /// <param name="controlType">The control type the recording stored with
    /// the fingerprint.</param>
    /// <param name="eventType">The event type the recording stored with
    /// the step, <see cref="string.Empty"/> when it stored none.</param>
    /// <returns>One of the role names; <see cref="Element"/> when nothing
    /// is recognised.</returns>
    public static string ControlRole(
        string xpathSkeleton,
        string controlType,
        string eventType = "")
    {
        // The event type is trimmed and lower-cased, so "TypeInto" or " typeinto " also make a
        // field. This check wins over whatever the XPath names.
        if (string.Equals(eventType.Trim().ToLowerInvariant(), TypeIntoEvent, StringComparison.Ordinal))
        {
            return Field;
        }
        var node = XPathReader.ControlNode(xpathSkeleton);
        // A node name missing from the table yields Element at once. The control type is consulted
        // only when the XPath names no node at all.
        if (node.Length > 0)
        {
            // Lookup is ordinal and case-sensitive, which is why UI Automation names and HTML tags
            // are listed separately, as with "Button" and "button".
            return RoleByNode.GetValueOrDefault(node, Element);
        }
        var controlTypeName = controlType.Trim();
        if (controlTypeName.Length > 0)
        {
            // The table's keys are lower-case, so the declared type is lower-cased first. A bare
            // "меню" reads as Background, like the "Menu" node; only menu items take the menu
            // role.
            return RoleByControlType.GetValueOrDefault(controlTypeName.ToLowerInvariant(), Element);
        }
        // Reached when the XPath names no node and the control type is empty or whitespace.
        return Element;
    }

    /// <summary>The native control names, as UI Automation reports them.
    /// Synthetic controls page surfaces, hover anchors and scroll bars
    /// are frames, not actions the operator chooses between.</summary>
    public static readonly FrozenDictionary<string, string> RoleByNode =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Pane"] = Background,
            ["Group"] = Background,
            ["Window"] = Background,
            ["Document"] = Background,
            ["Custom"] = Background,
            ["TitleBar"] = Background,
            ["ToolBar"] = Background,
            ["Text"] = Background,
            ["Menu"] = Background,
            ["body"] = Background,
            ["html"] = Background,
            ["p"] = Background,
            ["ScrollBar"] = Background,
            ["Thumb"] = Background,
            ["ToolTip"] = Background,
            ["Edit"] = Field,
            ["input"] = Field,
            ["textarea"] = Field,
            ["Calendar"] = Field,
            ["Slider"] = Field,
            ["Button"] = "кнопка",
            ["button"] = "кнопка",
            ["SplitButton"] = "кнопка",
            ["CheckBox"] = "кнопка",
            ["RadioButton"] = "кнопка",
            ["DataItem"] = "таблица",
            ["DataGrid"] = "таблица",
            ["Table"] = "таблица",
            ["TreeItem"] = "таблица",
            ["ListItem"] = "список",
            ["List"] = "список",
            ["ComboBox"] = "список",
            ["TabItem"] = "вкладка",
            ["Tab"] = "вкладка",
            ["MenuItem"] = "меню",
            ["Hyperlink"] = "ссылка",
            ["a"] = "ссылка",
            ["Image"] = "значок",
            ["img"] = "значок",
            ["svg"] = "значок",
            ["canvas"] = "значок",
            ["i"] = "значок",
            ["div"] = Element,
            ["span"] = Element,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Same roles for the control type the recording stored with
    /// the fingerprint; consulted only where the XPath reads
    /// nothing.</summary>
    public static readonly FrozenDictionary<string, string> RoleByControlType =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["кнопка"] = "кнопка",
            ["флажок"] = "кнопка",
            ["переключатель"] = "кнопка",
            ["кнопка разделения"] = "кнопка",
            ["поле"] = Field,
            ["правка"] = Field,
            ["поле ввода"] = Field,
            ["элемент меню"] = "меню",
            ["пункт меню"] = "меню",
            ["ссылка"] = "ссылка",
            ["гиперссылка"] = "ссылка",
            ["элемент списка"] = "список",
            ["список"] = "список",
            ["поле со списком"] = "список",
            ["таблицу"] = "таблица",
            ["таблица"] = "таблица",
            ["сетка данных"] = "таблица",
            ["элемент дерева"] = "таблица",
            ["ячейка"] = "таблица",
            ["элемент вкладки"] = "вкладка",
            ["вкладка"] = "вкладка",
            ["ярлычок листа"] = "вкладка",
            ["изображение"] = "значок",
            ["рисунок"] = "значок",
            ["панель"] = Background,
            ["группа"] = Background,
            ["окно"] = Background,
            ["документ"] = Background,
            ["регион"] = Background,
            ["текстовый"] = Background,
            ["текст"] = Background,
            ["название"] = Background,
            ["заголовок"] = Background,
            ["строка заголовка"] = Background,
            ["панель инструментов"] = Background,
            ["меню"] = Background,
            ["подсказка"] = Background,
            ["полоса прокрутки"] = Background,
            ["бегунок"] = Background,
            ["приложение"] = Background,
            ["клиентская область"] = Background,
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
