using System.Collections.Frozen;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Letters;

/// <summary>The displayed name of a letter — <c>Клик «Сохранить и закрыть»</c>.
/// Answers, in order, <i>what kind of function</i> (the action), <i>what kind
/// of element</i> (the role), <i>which one</i>.</summary>
public static class CaptionLetterNames
{
    /// <summary>
    /// A letter key splits into five parts; only the action, role and caption are read here.
    /// </summary>
    private const int KeyParts = 5;
    private const int ActionIndex = 2;
    private const int RoleIndex = 3;
    private const int CaptionIndex = 4;

    private const int CaptionMaxChars = 60;
    private const string TrimmedAfterCut = " ,.;:";

    private static readonly FrozenDictionary<string, string> ClickName = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["кнопка"] = "Нажатие кнопки",
        ["поле"] = "Клик в поле",
        ["вкладка"] = "Переход на вкладку",
        ["меню"] = "Выбор пункта меню",
        ["ссылка"] = "Переход по ссылке",
        ["список"] = "Выбор в списке",
        ["таблица"] = "Клик в таблице",
        ["значок"] = "Нажатие значка",
        ["элемент"] = "Клик по элементу",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, string> TypeName = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["поле"] = "Ввод в поле",
        ["таблица"] = "Ввод в таблице",
        ["список"] = "Ввод в списке",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, string> RightClickName = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["кнопка"] = "Правый клик по кнопке",
        ["поле"] = "Правый клик в поле",
        ["вкладка"] = "Правый клик по вкладке",
        ["меню"] = "Правый клик по пункту меню",
        ["ссылка"] = "Правый клик по ссылке",
        ["список"] = "Правый клик в списке",
        ["таблица"] = "Правый клик в таблице",
        ["значок"] = "Правый клик по значку",
        ["элемент"] = "Правый клик по элементу",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, (FrozenDictionary<string, string> Roles, string Fallback)> NameByAction = new Dictionary<string, (FrozenDictionary<string, string> Roles, string Fallback)>(StringComparer.Ordinal)
    {
        ["click"] = (ClickName, "Клик"),
        ["type"] = (TypeName, "Ввод"),
        ["right"] = (RightClickName, "Правый клик"),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The human name of a letter's key: the action's name for the
    /// element's role, then the caption in quotes, cut to length.</summary>
    public static string Name(string letterKey, string shownCaption = "")
    {
        var parts = LetterKeyParts.Split(letterKey, KeyParts);
        // An unknown action has no role names, so every role falls back to "Действие".
        var (roles, fallback) = NameByAction.TryGetValue(parts[ActionIndex], out var action)
            ? action
            : (FrozenDictionary<string, string>.Empty, "Действие");
        // The shown caption wins; the key's caption is used only when nothing is shown.
        var raw = (shownCaption.Length > 0 ? shownCaption : parts[CaptionIndex]).Replace("«", "„").Replace("»", "“");
        if (raw.Length > CaptionMaxChars)
        {
            // Trailing spaces and punctuation left by the cut are trimmed so the ellipsis doesn't
            // follow a dangling comma or space.
            raw = TextBudget.Prefix(raw, CaptionMaxChars).TrimEnd(TrimmedAfterCut.ToCharArray()) + "…";
        }
        // A role missing from the action's table gives the bare fallback: action "click" with an
        // unlisted role gives "Клик «…»".
        return roles.GetValueOrDefault(parts[RoleIndex], fallback) + " «" + raw + "»";
    }
}
