/*
 * Builds string keys that describe one user action on a screen element, from an action derived
 * from the event type, a role, and either a cleaned caption, a raw value, or a place taken from
 * the window caption or the page path. The three parts are joined with a control-character
 * separator. CaptionKey and CaptionShown both go through CaptionOf, which runs CleanCaption and
 * then IsJunkCaption to drop captions that name no place; CaptionKey then passes the result
 * through MatchForm so that captions differing only in case, `ё` or punctuation give the same key.
 * GenericKey falls back to PageRoute when the window caption is unusable, and WithoutNumbers
 * strips digits from the last part of a finished key. All members are static and share only the
 * compiled patterns and constants.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Letters;

/// <summary>Ключи направляющих слов: действие, роль и подпись (или место), соединённые разделителем <see cref="Separator"/>.</summary>
public static class CaptionLetterKeys
{
    /// <summary>
    /// CultureInvariant keeps case handling and matching the same whatever the current culture of
    /// the process is.
    /// </summary>
    private const RegexOptions Options = RegexOptions.CultureInvariant;
    private const RegexOptions IgnoreCaseOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>Разделитель частей ключа — управляющий символ, которого нет в подписях.</summary>
    public const string Separator = "\u001F";

    /// <summary>Префикс точного ключа.</summary>
    public const string Exact = "=";

    /// <summary>Префикс ключа соседа по номеру.</summary>
    public const string Numbered = "#";

    /// <summary>Префикс обобщённого ключа.</summary>
    public const string Generic = "~";

    /// <summary>Роль фона, которая ключ не различает.</summary>
    private const string BackgroundRole = "фон";

    /// <summary>Роль, подставляемая вместо пустой или фоновой.</summary>
    private const string ElementRole = "элемент";

    // --- подписи, которые не годятся для ключа направляющего слова ---

    /// <summary>С этой длины подпись с разделителем заголовка считается заголовком.</summary>
    private const int TitleShapedMinChars = 24;

    /// <summary>Наибольшее число слов в подписи, похожей на полное имя.</summary>
    private const int ProperNameMaxWords = 4;

    /// <summary>Признак подписи поля ввода (двоеточие в конце) и разделитель роли и типа элемента.</summary>
    private const string KindSeparator = ":";

    /// <summary>Сколько сегментов пути страницы входит в маршрут.</summary>
    private const int RouteSegments = 2;

    /// <summary>Сегмент пути длиннее этого обрывает маршрут.</summary>
    private const int RouteSegmentMaxChars = 24;

    /// <summary>Подписи, не называющие место: служебные метки, адреса, имена файлов, разметка, идентификаторы.</summary>
    private static readonly Regex JunkCaption = new(
        "^[.#]|__|@|://|<(?:EMAIL|NUM|ID|DATE|ENC)>|"
        + "\\.\\w{2,4}\\s+[-—]\\s|"
        + "\\.(?:xlsx?|xlsm|docx?|pdf|txt|csv|rtf|pptx?|jpe?g|png|gif|bmp|zip|rar|7z|xml|json|eml|msg|html?|odt|ods)\\b|"
        + "^[A-Z]{1,3}\\d{1,5}$|"
        + "^[\"'«][A-Za-zА-Яа-яЁё]{1,3}[\"'»]\\s*\\d{1,5}$|"
        + "&#?\\w+;|</?[A-Za-z]+[ >]|</>|^[A-Za-z_][\\w.]*[_.][\\w.]*$",
        Options);

    /// <summary>Подпись в форме заголовка, а не имени элемента.</summary>
    private static readonly Regex TitleShapedCaption = new(@"\s[/|—]\s|\s-\s", Options);

    /// <summary>
    /// IsJunkCaption uses this to reject captions with no Latin or Cyrillic letter at all, such as
    /// "12 / 45".
    /// </summary>
    private static readonly Regex HasLetters = new("[A-Za-zА-Яа-яЁё]", Options);

    /// <summary>Слово с заглавной кириллической буквы.</summary>
    internal static readonly Regex CyrillicWord = new("^[А-ЯЁ][а-яё]", Options);

    /// <summary>Фамилия с инициалами — до или после неё.</summary>
    private static readonly Regex SurnameWithInitials = new(
        "\\b[А-ЯЁ][а-яё]+\\s+[А-ЯЁ]\\.(?:\\s?[А-ЯЁ]\\.)?(?!\\w)|"
        + "(?<!\\w)[А-ЯЁ]\\.\\s?(?:[А-ЯЁ]\\.\\s?)?[А-ЯЁ][а-яё]+",
        Options);

    // --- ключ подписи ---

    private static readonly Regex BracketCounter = new(@"\s*\(\d+\)", Options);

    /// <summary>Описание области форматированного текста в конце подписи.</summary>
    internal static readonly Regex EditorHint = new(",?\\s*Rich Text Area\\..*$", IgnoreCaseOptions);

    /// <summary>Сводка кнопки панели задач об открытых окнах — своя для каждого набора окон.</summary>
    private static readonly Regex TaskbarWindows = new(
        @"\s*[—–-]\s*(?:\d+\s+)?запущенн\w+\s+ок\w+(?::\s*\d+)?(?:\s+закреплено)?\s*$",
        IgnoreCaseOptions);

    /// <summary>Приставка <c>Приложение</c> в подписи кнопки панели задач.</summary>
    private static readonly Regex TaskbarApplication = new("^Приложение\\s+", IgnoreCaseOptions);

    /// <summary>Хотя бы одно слово из двух и более букв.</summary>
    internal static readonly Regex Word = new("[A-Za-zА-Яа-яЁё]{2,}", Options);

    /// <summary>Числовая часть подписи — для соседства по номеру.</summary>
    internal static readonly Regex NumberPart = new(@"\s*\d+", Options);

    // --- ключ соседа по форме подписи ---

    /// <summary>Всякий знак, не буква и не цифра — в форме пробел.</summary>
    private static readonly Regex NotAWordCharacter = new(@"[^\w]+", Options);

    /// <summary>Подпись содержит имя файла.</summary>
    private static readonly Regex FileName = new(
        "\\.(?:xlsx?|xlsm|docx?|pdf|txt|csv|rtf|pptx?|jpe?g|png|gif|bmp|zip|rar|7z|xml|json|eml|msg|html?|odt|ods)\\b",
        IgnoreCaseOptions);

    /// <summary>Узлы-контейнеры: их тип к роли не добавляется.</summary>
    private static readonly FrozenSet<string> ContainerNodes = new[] { "Pane", "Group", "Window", "Custom", "Document", "Text" }.ToFrozenSet(StringComparer.Ordinal);

    // --- окно без подписи: место — из пути страницы ---

    /// <summary>Цифра или знак запроса в сегменте пути обрывает маршрут.</summary>
    private static readonly Regex RecordSegment = new(@"\d|<|=|%", Options);

    /// <summary>Ключ подписи: действие, роль и подпись в сопоставимой форме; пустая строка, если подпись место не называет.</summary>
    public static string CaptionKey(string eventType, string role, string signature, bool isLabel)
    {
        // CaptionOf returns "" for non-labels and junk, and MatchForm keeps "" as "", so the check
        // below covers both. Example: "Сохранить (3)" loses " (3)" in CleanCaption and becomes
        // "сохранить"; "LeftClick" becomes "click"; with role "кнопка" the key is click, кнопка,
        // сохранить joined by Separator.
        var caption = MatchForm(CaptionOf(signature, isLabel));
        var action = ActionOf(eventType);
        // An empty caption or an unusable event type yields "", which callers get instead of a
        // key. An empty role is still accepted here.
        if (caption.Length == 0 || action.Length == 0)
        {
            return "";
        }

        // Unlike ValueKey and GenericKey, the role is joined as given, so an empty role leaves an
        // empty middle part.
        return string.Join(Separator, action, role, caption);
    }

    /// <summary>Подпись в том виде, в каком она показывается.</summary>
    public static string CaptionShown(string signature, bool isLabel) => CaptionOf(signature, isLabel);

    /// <summary>Ключ значения: действие, роль и подпись как есть, без имён файлов и путей.</summary>
    public static string ValueKey(string eventType, string role, string signature, bool isLabel = true)
    {
        // The value keeps its case and punctuation; only whitespace is collapsed and ampersands
        // are removed.
        var value = Captions.CollapseWhitespace(signature).Replace("&", "", StringComparison.Ordinal);
        var action = ActionOf(eventType);
        // Non-labels, values with a known file extension such as "отчет.xlsx", and anything
        // containing a backslash give no key.
        if (!isLabel || value.Length == 0 || action.Length == 0 || FileName.IsMatch(value) || value.Contains('\\', StringComparison.Ordinal))
        {
            return "";
        }

        // An empty or background role becomes "элемент", so values on elements without a
        // meaningful role still share one key.
        if (role.Length == 0 || string.Equals(role, BackgroundRole, StringComparison.Ordinal))
        {
            role = ElementRole;
        }

        return string.Join(Separator, action, role, value);
    }

    /// <summary>Обобщённый ключ: действие, роль (с типом элемента) и место — подпись окна или путь страницы.</summary>
    public static string GenericKey(string eventType, string role, string placeCaption, string signature = "", string controlNode = "", string processName = "")
    {
        var action = ActionOf(eventType);
        if (action.Length == 0)
        {
            return "";
        }

        // An empty or background role is replaced only when the element has non-blank text;
        // otherwise it stays as it is, empty or "фон".
        if (role.Length == 0 || string.Equals(role, BackgroundRole, StringComparison.Ordinal))
        {
            if (signature.Trim().Length > 0)
            {
                role = ElementRole;
            }
        }

        // The element type is appended only to a real role and only for a capitalised, all-letter
        // type that is not a container. Example: role "кнопка" with "Button" gives
        // "кнопка:Button"; with "Pane" it stays "кнопка".
        if (role.Length > 0 && !string.Equals(role, BackgroundRole, StringComparison.Ordinal) && controlNode.Length > 0 && char.IsUpper(controlNode[0]))
        {
            if (controlNode.All(char.IsLetter) && !ContainerNodes.Contains(controlNode))
            {
                role = role + KindSeparator + controlNode;
            }
        }

        // The window caption is rejected when it has no word of two letters, contains a backslash
        // or is junk; the proper-name check stays on here.
        var place = CleanCaption(placeCaption);
        if (place.Length > 0)
        {
            if (!Word.IsMatch(place) || place.Contains('\\', StringComparison.Ordinal) || IsJunkCaption(place))
            {
                place = "";
            }
        }

        if (place.Length == 0)
        {
            // PageRoute may also return "", so the key can end with the separator and an empty
            // place.
            place = PageRoute(processName);
        }

        return string.Join(Separator, action, role, place);
    }

    /// <summary>
    /// Маршрут страницы — первые сегменты пути после адреса хоста, до первого сегмента с номером, запросом или слишком длинного.
    /// </summary>
    public static string PageRoute(string processName)
    {
        var address = processName;
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (address.StartsWith(scheme, StringComparison.Ordinal))
            {
                address = address[scheme.Length..];
            }
        }

        // Without a slash there is only a host or a plain process name, such as "excel.exe", so
        // there is no route.
        var pathStart = address.IndexOf('/', StringComparison.Ordinal);
        if (pathStart < 0)
        {
            return "";
        }

        var path = address[(pathStart + 1)..].Split('?', 2)[0].Split('#', 2)[0];
        var kept = new List<string>();
        foreach (var segment in path.Split('/'))
        {
            // Empty segments from doubled or trailing slashes are skipped and do not stop the
            // route.
            if (segment.Length == 0)
            {
                continue;
            }

            // The first segment with a digit, '<', '=' or '%', or longer than 24 characters, ends
            // the route, and good segments after it are dropped. Example: "crm/12345/edit" keeps
            // only "crm".
            if (RecordSegment.IsMatch(segment) || segment.Length > RouteSegmentMaxChars)
            {
                break;
            }

            kept.Add(segment);
            // At most two segments are kept: the path "crm/deals/list" gives "/crm/deals".
            if (kept.Count == RouteSegments)
            {
                break;
            }
        }

        return kept.Count == 0 ? "" : "/" + string.Join('/', kept);
    }

    /// <summary>Подпись похожа на имя человека: фамилия с инициалами или несколько слов с заглавной кириллической буквы.</summary>
    internal static bool LooksLikeAProperName(string caption)
    {
        // Matches forms such as "Иванов И.И." or "И. Иванов" anywhere in the caption.
        if (SurnameWithInitials.IsMatch(caption))
        {
            return true;
        }

        // Tokens of one character are dropped before counting, so a lone dash or bare initial does
        // not count as a word. Two to four remaining words, all of them an upper-case Cyrillic
        // letter followed by a lower-case one, count as a name: "Иван Петров" does, "Новый
        // документ" does not.
        var words = caption.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Where(static w => w.Length > 1).ToList();
        if (words.Count < 2 || words.Count > ProperNameMaxWords)
        {
            return false;
        }

        return words.All(static w => CyrillicWord.IsMatch(w));
    }

    /// <summary>Подпись не годится для ключа (<paramref name="isFieldLabel"/> отключает проверку на имя человека).</summary>
    internal static bool IsJunkCaption(string caption, bool isFieldLabel = false)
    {
        // Checks run from cheapest to widest: empty or letterless, title-shaped, a person's name
        // unless this is a field label, then the general junk patterns.
        var stripped = caption.Trim();
        if (stripped.Length == 0 || !HasLetters.IsMatch(stripped))
        {
            return true;
        }

        // Example: "Отчёт по продажам - Excel" is 25 characters with " - ", so it is junk; the
        // shorter "Да - Нет" passes this step.
        if (stripped.Length >= TitleShapedMinChars && TitleShapedCaption.IsMatch(stripped))
        {
            return true;
        }

        if (!isFieldLabel && LooksLikeAProperName(stripped))
        {
            return true;
        }

        return JunkCaption.IsMatch(stripped);
    }

    /// <summary>Действие ключа — тип события, сведённый к набору: ввод, правый щелчок, щелчок или сам тип.</summary>
    internal static string ActionOf(string eventType)
    {
        // The order matters: "TypeInto" must match exactly, and "right" is tested before "click"
        // so "RightClick" becomes "right". "DoubleClick" becomes "click", "Hover" becomes "hover",
        // and a blank type gives "".
        var lowered = eventType.Trim().ToLowerInvariant();
        if (string.Equals(lowered, "typeinto", StringComparison.Ordinal))
        {
            return "type";
        }

        if (lowered.Contains("right", StringComparison.Ordinal))
        {
            return "right";
        }

        if (lowered.Contains("click", StringComparison.Ordinal))
        {
            return "click";
        }

        return lowered;
    }

    /// <summary>Очистка подписи: без описания области форматированного текста, сводки панели задач, счётчиков в скобках,
    /// амперсандов и двоеточия в конце.</summary>
    internal static string CleanCaption(string signature)
    {
        // The taskbar-window summary is removed before the "Приложение" prefix, which is stripped
        // only when a summary was found. Example: "Приложение Проводник — 2 запущенных окна"
        // becomes "Проводник", while an ordinary caption keeps its prefix.
        var collapsed = Captions.CollapseWhitespace(signature);
        var stripped = EditorHint.Replace(collapsed, "");
        var unwindowed = TaskbarWindows.Replace(stripped, "");

        if (!string.Equals(unwindowed, stripped, StringComparison.Ordinal))
        {
            unwindowed = TaskbarApplication.Replace(unwindowed, "");
        }

        // Bracketed counters are removed anywhere in the caption, so "Входящие (12)" and "Входящие
        // (3)" give the same caption.
        var collapsedOut = BracketCounter.Replace(unwindowed, "").Replace("&", "", StringComparison.Ordinal);
        // All trailing colons are trimmed, and trimming again removes a space left before them, so
        // "Имя :" becomes "Имя".
        return collapsedOut.Trim().TrimEnd(':').Trim();
    }

    /// <summary>Подпись в сопоставимой форме: нижний регистр, <c>ё</c> → <c>е</c>, всякий знак, не буква и не цифра, — пробел.</summary>
    internal static string MatchForm(string caption)
    {
        // Runs of characters other than letters, digits and underscore become one space, so
        // "Сохранить всё..." becomes "сохранить все".
        var lowered = caption.ToLowerInvariant().Replace('ё', 'е');
        return Captions.CollapseWhitespace(NotAWordCharacter.Replace(lowered, " "));
    }

    /// <summary>Очищенная подпись, если она называет место; иначе пустая строка.</summary>
    internal static string CaptionOf(string signature, bool isLabel)
    {
        if (!isLabel)
        {
            return "";
        }

        // The collapsed text is kept so its trailing colon can be tested after CleanCaption has
        // removed it from the result.
        var stripped = Captions.CollapseWhitespace(signature);
        var cleaned = CleanCaption(stripped);
        // Slashes become spaces only for the checks; the caption that is returned keeps them. For
        // example, "Вход/Выход" is checked as "Вход Выход".
        var inspected = Captions.CollapseWhitespace(cleaned.Replace('/', ' '));
        // A trailing colon marks a field label and turns off the proper-name check, so a label
        // like "Фамилия Имя Отчество:" is kept.
        if (inspected.Length == 0 || !Word.IsMatch(inspected) || cleaned.Contains('\\', StringComparison.Ordinal) || IsJunkCaption(inspected, stripped.EndsWith(KindSeparator, StringComparison.Ordinal)))
        {
            return "";
        }

        return cleaned;
    }

    /// <summary>Ключ без чисел в последней части — для соседства по номеру.</summary>
    internal static string WithoutNumbers(string key)
    {
        var parts = LetterKeyParts.Split(key, 3);
        // This indexes three parts, so it relies on the key having them, as the builders above
        // produce. Only the last part loses digit runs and the whitespace before them: "страница 3
        // из 10" becomes "страница из".
        return parts[0] + Separator + parts[1] + Separator + NumberPart.Replace(parts[2], "").Trim();
    }
}
