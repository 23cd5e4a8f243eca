using System.Resources;

namespace TaskRecorder.Core.Linux.Properties;

/// <summary>
/// Names of the shortcut commands, read from Resources.resx.
/// </summary>
public static class Resources
{
    public static ResourceManager ResourceManager { get; } = new("TaskRecorder.Core.Linux.Properties.Resources", typeof(Resources).Assembly);

    public static string ShortcutSelectAll => ResourceManager.GetString(nameof(ShortcutSelectAll))!;
    public static string ShortcutCopy => ResourceManager.GetString(nameof(ShortcutCopy))!;
    public static string ShortcutUndo => ResourceManager.GetString(nameof(ShortcutUndo))!;
    public static string ShortcutCut => ResourceManager.GetString(nameof(ShortcutCut))!;
    public static string ShortcutPaste => ResourceManager.GetString(nameof(ShortcutPaste))!;
    public static string ShortcutRedo => ResourceManager.GetString(nameof(ShortcutRedo))!;
    public static string ShortcutSave => ResourceManager.GetString(nameof(ShortcutSave))!;
    public static string ShortcutPrint => ResourceManager.GetString(nameof(ShortcutPrint))!;
}
