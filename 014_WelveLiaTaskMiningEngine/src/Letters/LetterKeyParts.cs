namespace WelveLia.TaskMining.Engine.Letters;

public static class LetterKeyParts
{
    public const string Prefix = "^";

    const string KindSeparator = ":";
    const int GenericLetterParts = 5;
    const int RoleIndex = 3;

    public static string[] Split(string key, int parts)
    {
        var pieces = key.Split('\u001F', parts, StringSplitOptions.None);
        if (pieces.Length == parts) return pieces;
        var padded = new string[parts];
        Array.Fill(padded, "");
        pieces.CopyTo(padded, 0);
        return padded;
    }

    /// <summary>The key with its place emptied, asking for the element in any place.</summary>
    public static string WithoutPlace(string key)
    {
        var parts = Split(key, 3);
        // Applying this twice gives the same key, which is how a placeless key is recognised.
        return string.Join('\u001F', parts[0], parts[1], "");
    }

    /// <summary>The grammatical role inside a generic phrase's screen part
    /// (the field of placement that says what kind of element it is).</summary>
    public static string GenericLetterRole(string letterKey) =>
        Split(letterKey, GenericLetterParts)[RoleIndex].Split(KindSeparator[0], 2)[0];

    /// <summary>Whether a key was built from captions, their numbered variants or
    /// their leading words.</summary>
    public static bool IsCaptionLetterKey(string letterKey) =>
        letterKey.StartsWith("=", StringComparison.Ordinal) ||
        letterKey.StartsWith("#", StringComparison.Ordinal) ||
        letterKey.StartsWith(Prefix, StringComparison.Ordinal);
}
