namespace WelveLia.TaskMining.Engine.Preprocessing;

internal static class TextBudget
{
    /// <summary>Начало текста не длиннее <paramref name="maxChars"/>: целиком, если он короче; на один символ
    /// короче, если граница попала внутрь суррогатной пары.</summary>
    public static string Prefix(string text, int maxChars) => text[..SafeCutLength(text, maxChars)];

    /// <summary>Конец текста не длиннее <paramref name="maxChars"/>; граница сдвигается вперёд, если она попала
    /// внутрь суррогатной пары.</summary>
    public static string Suffix(string text, int maxChars)
    {
        if (text.Length <= maxChars) return text;
        if (maxChars <= 0) return "";
        var start = text.Length - maxChars;
        // Here start is at least 1 because the text is longer than maxChars. Moving the start
        // forward returns maxChars - 1 characters instead of half a pair.
        if (char.IsLowSurrogate(text[start]) && char.IsHighSurrogate(text[start - 1])) start++;
        return text[start..];
    }

    /// <summary>Длина обрезки не больше <paramref name="maxChars"/>, не разрывающая суррогатную пару.</summary>
    public static int SafeCutLength(string text, int maxChars)
    {
        if (text.Length <= maxChars) return text.Length;
        // The maxChars > 0 check keeps the index from reaching -1, and text[maxChars] exists
        // because the text is longer than maxChars. A cut of 5 through a pair gives 4.
        return maxChars > 0 && char.IsHighSurrogate(text[maxChars - 1]) && char.IsLowSurrogate(text[maxChars]) ? maxChars - 1 : maxChars;
    }
}
