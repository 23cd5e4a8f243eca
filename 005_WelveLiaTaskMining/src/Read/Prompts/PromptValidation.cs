/*
 * Checks a prompt template in which {name} marks a placeholder and {{ or }} marks a literal brace.
 * Validate scans the text once from left to right and returns the first error it meets. Each
 * placeholder name must be in AllowedPlaceholders, and after the scan each RequiredPlaceholders
 * entry must have appeared at least once.
 */
namespace WelveLia.TaskMining.Read.Prompts;

/// <param name="IsValid">Прошёл проверку.</param>
/// <param name="Error">Человекочитаемая причина отказа.</param>
public sealed record PromptValidationResult(bool IsValid, string? Error)
{
    /// <summary>
    /// Shared instance, since a successful result carries no data.
    /// </summary>
    public static PromptValidationResult Valid { get; } = new(true, null);

    public static PromptValidationResult Invalid(string error) => new(false, error);
}

/// <summary>
/// Проверка плейсхолдерного текста промпта. Применяется при сохранении override
/// и к строке override из БД перед её использованием.
/// </summary>
public static class PromptValidator
{
    public static PromptValidationResult Validate(PromptDefinition definition, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return PromptValidationResult.Invalid("Промпт не может быть пустым.");
        }

        var allowed = new HashSet<string>(definition.AllowedPlaceholders);
        var seen = new HashSet<string>();

        for (var i = 0; i < text.Length; i++)
        {
            var current = text[i];

            if (current == '{')
            {
                // The pair is skipped whole, so "{{clusters}}" is treated as literal text and does
                // not count as using {clusters}.
                if (i + 1 < text.Length && text[i + 1] == '{')
                {
                    // Литеральная фигурная скобка — пара {{.
                    i++;
                    continue;
                }

                // The name runs to the next '}' whatever lies between, so "{a{b}" yields the name
                // "a{b", which is then rejected as unknown.
                var end = text.IndexOf('}', i + 1);
                if (end < 0)
                {
                    return PromptValidationResult.Invalid(
                        "Непарная фигурная скобка '{'. Литеральную скобку экранируйте как {{.");
                }

                // For "Hi {clusters}!", i is 3 and end is 12, so Substring(4, 8) gives "clusters";
                // "{}" gives an empty name, which no definition allows.
                var name = text.Substring(i + 1, end - i - 1);
                if (!allowed.Contains(name))
                {
                    return PromptValidationResult.Invalid(
                        $"Неизвестный плейсхолдер {{{name}}}. Разрешены: {string.Join(", ", definition.AllowedPlaceholders.Select(placeholder => "{" + placeholder + "}"))}.");
                }

                seen.Add(name);
                // The loop's i++ then moves past the closing brace.
                i = end;
                continue;
            }

            if (current == '}')
            {
                if (i + 1 < text.Length && text[i + 1] == '}')
                {
                    i++;
                    continue;
                }

                // A lone '}' outside a placeholder is an error unless it is doubled.
                return PromptValidationResult.Invalid(
                    "Непарная фигурная скобка '}'. Литеральную скобку экранируйте как }}.");
            }
        }

        // Required placeholders are checked only after the whole text has been scanned, so a later
        // placeholder error is reported first.
        foreach (var required in definition.RequiredPlaceholders)
        {
            if (!seen.Contains(required))
            {
                return PromptValidationResult.Invalid($"Отсутствует обязательный плейсхолдер {{{required}}}.");
            }
        }

        return PromptValidationResult.Valid;
    }
}
