/*
 * Maps the letter pressed with a modifier to the name of the resource string describing that
 * shortcut, for example 'c' to "ShortcutCopy".
 */
using System.Collections.Generic;

namespace TaskRecorder.Core.Linux.Helpers;

public static class ShortcutModificatorHelpers
{
    public static readonly IReadOnlyDictionary<char, string> Shortcuts = new Dictionary<char, string>
    {
        ['a'] = nameof(Properties.Resources.ShortcutSelectAll),
        ['c'] = nameof(Properties.Resources.ShortcutCopy),
        ['z'] = nameof(Properties.Resources.ShortcutUndo),
        ['x'] = nameof(Properties.Resources.ShortcutCut),
        ['v'] = nameof(Properties.Resources.ShortcutPaste),
        ['y'] = nameof(Properties.Resources.ShortcutRedo),
        ['s'] = nameof(Properties.Resources.ShortcutSave),
        ['p'] = nameof(Properties.Resources.ShortcutPrint),
    };

    /// <summary>
    /// Lookup is by exact char, so 'C' finds nothing and command is then null.
    /// </summary>
    public static bool TryGetCommand(char key, out string command) => Shortcuts.TryGetValue(key, out command);
}
