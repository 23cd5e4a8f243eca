/*
 * Maps recording prohibition keys to a localized display name, an owning module (mode) name and an
 * exception flag, and maps module names to localized labels and a sort position. The constructor
 * builds every table once, so each later lookup is a plain dictionary read with no further
 * localization work. All three per-key tables list the same 27 keys (4 general, 6 Dialog, 10
 * Activity, 7 Tick), so a key known to one lookup is known to the others. Lookups never throw for
 * an unknown key; they fall back to an empty string, false or 0 instead.
 */
using WelveLia.Application.Interfaces.TaskMining;
using WelveLia.Shared;
using WelveLia.Shared.Constants;
using Microsoft.Extensions.Localization;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Holds only tables filled in the constructor and never changed here afterwards, so the lookup
/// methods only read shared state.
/// </summary>
public class RecordingRuleNamingService : IRecordingRuleNamingService
{
    /// <summary>
    /// Used only while the constructor builds the two localized tables; lookups never call it
    /// again.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Keyed by the generated prohibition key; also handed out whole by GetAllProhibitionKeys.
    /// </summary>
    private readonly Dictionary<string, string> _prohibitionKeysDisplayNames;
    /// <summary>
    /// Per-key module name, taken from each constant's Mode; this is the value callers pass on to
    /// GetUnitDisplayName or GetModuleDisplayOrder.
    /// </summary>
    private readonly Dictionary<string, string> _prohibitionKeysModuleNames;
    private readonly Dictionary<string, string> _modulesDisplayNames;
    /// <summary>
    /// Sort position per module, from 0 for General up to 3 for Tick.
    /// </summary>
    private readonly Dictionary<string, int> _modulesDisplayOrders;
    /// <summary>
    /// Per-key flag; true for the mouse, scroll, screenshot and keyboard keys of Dialog, Activity
    /// and Tick, false for every general key and every other key.
    /// </summary>
    private readonly Dictionary<string, bool> _prohibitionKeysHasExceptions;

    /// <summary>
    /// If two constants produced the same generated key, a collection initializer below would call
    /// Add twice with that key and the constructor would throw ArgumentException.
    /// </summary>
    public RecordingRuleNamingService(IStringLocalizer<SharedResource> localizer)
    {
        // Must be assigned before the display-name builders run, because SetModulesDisplayNames
        // and SetProhibitionKeysDisplayNames read it while the static builders do not.
        _localizer = localizer;
        _modulesDisplayNames = SetModulesDisplayNames();
        _modulesDisplayOrders = SetModulesDisplayOrders();
        // Localized strings are read from the localizer here, once, and stored as plain strings,
        // so the culture in effect during construction fixes every label for this instance's
        // lifetime.
        _prohibitionKeysDisplayNames = SetProhibitionKeysDisplayNames();
        _prohibitionKeysModuleNames = SetProhibitionKeysModuleNames();
        _prohibitionKeysHasExceptions = SetProhibitionKeysHasException();
    }

    /// <summary>
    /// Returns the module of a prohibition key, or an empty string when the key is not listed; a
    /// null key makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public string GetProhibitionModuleNameByKey(string prohibitionKey)
    {
        // The TryGetValue result is ignored; on a miss the out value is null, which the next line
        // turns into an empty string.
        _prohibitionKeysModuleNames.TryGetValue(prohibitionKey, out var key);
        return key ?? string.Empty;
    }

    /// <summary>
    /// Gives the label resolved at construction, or an empty string for an unknown key.
    /// </summary>
    public string GetProhibitionKeyDisplayName(string prohibitionKey)
    {
        _prohibitionKeysDisplayNames.TryGetValue(prohibitionKey, out var key);
        return key ?? string.Empty;
    }

    /// <summary>
    /// An unlisted key reads as false, the same answer as a listed key without exceptions, so
    /// callers cannot tell the two apart.
    /// </summary>
    public bool IsProhibitionKeyHasException(string prohibitionKey)
    {
        _prohibitionKeysHasExceptions.TryGetValue(prohibitionKey, out var key);
        // On a miss TryGetValue leaves the bool at its default, false.
        return key;
    }

    /// <summary>
    /// Expects one of the four names General, Dialog, Activity or Tick; a Mode from the per-key
    /// module table resolves only if it equals one of these exactly, since the dictionary uses
    /// ordinal, case-sensitive comparison.
    /// </summary>
    public string GetUnitDisplayName(string mode)
    {
        _modulesDisplayNames.TryGetValue(mode, out var key);
        return key ?? string.Empty;
    }

    /// <summary>
    /// Returns the key-to-label table itself rather than a copy, so a caller that adds or removes
    /// entries changes what GetProhibitionKeyDisplayName sees for every later caller.
    /// </summary>
    public Dictionary<string, string> GetAllProhibitionKeys()
    {
        return _prohibitionKeysDisplayNames;
    }

    /// <summary>
    /// An unknown module gets 0, the same position as General, so it sorts together with General.
    /// </summary>
    public int GetModuleDisplayOrder(string module)
    {
        _modulesDisplayOrders.TryGetValue(module, out var key);
        // On a miss TryGetValue leaves the int at its default, 0.
        return key;
    }

    /// <summary>
    /// Returns the part after the single dot of a two-part key, for example "x.y" gives "y". Keys
    /// with no dot ("xy") or more than one ("x.y.z") are rejected, while "x." passes and returns an
    /// empty string. A null key throws NullReferenceException at Split before any check.
    /// </summary>
    public string GetProhibitionKeySetting(string prohibitionKey)
    {
        var keyList = prohibitionKey.Split('.');
        // Split keeps empty entries, so a leading or trailing dot still counts as a separator when
        // the parts are counted.
        if (keyList.Length != 2)
        {
            throw new ArgumentException($"Recording prohibition key {prohibitionKey} is invalid.");
        }

        return keyList[1];
    }

    /// <summary>
    /// Instance method, unlike the other per-key builders, because each entry's value comes from
    /// the localizer, using the generated key itself as the resource name.
    /// </summary>
    private Dictionary<string, string> SetProhibitionKeysDisplayNames()
    {
        // Order follows the general, Dialog, Activity, Tick grouping; keep it aligned with the two
        // tables below when adding a key, or the lookups will disagree about which keys exist.
        return new Dictionary<string, string>
        {
            { RecordingRulesConstants.ProhibitionKeys.RequiringAdminRightsForExit.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.RequiringAdminRightsForExit.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.ShowNotification.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.ShowNotification.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.UsingWebExtension.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.UsingWebExtension.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.UsingSapProvider.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.UsingSapProvider.GenerateKey()] },
            
            { RecordingRulesConstants.ProhibitionKeys.Dialog.RecordMouseActionType.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Dialog.RecordMouseActionType.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.RecordScrollActionType.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Dialog.RecordScrollActionType.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.Screenshot.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Dialog.Screenshot.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.ElementFrameOnScreenshot.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Dialog.ElementFrameOnScreenshot.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.KeyboardInput.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Dialog.KeyboardInput.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.HashKeyboardInput.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Dialog.HashKeyboardInput.GenerateKey()] },

            { RecordingRulesConstants.ProhibitionKeys.Activity.RecordMouseActionType.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.RecordMouseActionType.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.RecordScrollActionType.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.RecordScrollActionType.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ProcessName.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.ProcessName.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ExecutablePath.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.ExecutablePath.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ActiveWindow.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.ActiveWindow.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.AppVersion.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.AppVersion.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.CpuUsage.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.CpuUsage.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.MemoryUsage.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.MemoryUsage.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.KeyboardInput.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.KeyboardInput.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Activity.HashKeyboardInput.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Activity.HashKeyboardInput.GenerateKey()] },

            { RecordingRulesConstants.ProhibitionKeys.Tick.RecordMouseActionType.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.RecordMouseActionType.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ProcessName.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.ProcessName.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ExecutablePath.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.ExecutablePath.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ActiveWindow.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.ActiveWindow.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Tick.AppVersion.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.AppVersion.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Tick.CpuUsage.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.CpuUsage.GenerateKey()] },
            { RecordingRulesConstants.ProhibitionKeys.Tick.MemoryUsage.GenerateKey(), _localizer[RecordingRulesConstants.ProhibitionKeys.Tick.MemoryUsage.GenerateKey()] }
        };
    }

    /// <summary>
    /// Static because it only reads constants; pairs each generated key with that constant's Mode.
    /// </summary>
    private static Dictionary<string, string> SetProhibitionKeysModuleNames()
    {
        // Same 27 keys in the same grouping as the display-name table; a key added there but not
        // here makes GetProhibitionModuleNameByKey return an empty string for it.
        return new Dictionary<string, string>
        {
            { RecordingRulesConstants.ProhibitionKeys.RequiringAdminRightsForExit.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.RequiringAdminRightsForExit.Mode },
            { RecordingRulesConstants.ProhibitionKeys.ShowNotification.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.ShowNotification.Mode },
            { RecordingRulesConstants.ProhibitionKeys.UsingWebExtension.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.UsingWebExtension.Mode },
            { RecordingRulesConstants.ProhibitionKeys.UsingSapProvider.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.UsingSapProvider.Mode },

            { RecordingRulesConstants.ProhibitionKeys.Dialog.RecordMouseActionType.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Dialog.RecordMouseActionType.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.RecordScrollActionType.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Dialog.RecordScrollActionType.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.Screenshot.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Dialog.Screenshot.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.ElementFrameOnScreenshot.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Dialog.ElementFrameOnScreenshot.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.KeyboardInput.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Dialog.KeyboardInput.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.HashKeyboardInput.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Dialog.HashKeyboardInput.Mode },
            
            { RecordingRulesConstants.ProhibitionKeys.Activity.RecordMouseActionType.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.RecordMouseActionType.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.RecordScrollActionType.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.RecordScrollActionType.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ProcessName.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.ProcessName.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ExecutablePath.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.ExecutablePath.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ActiveWindow.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.ActiveWindow.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.AppVersion.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.AppVersion.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.CpuUsage.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.CpuUsage.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.MemoryUsage.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.MemoryUsage.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.KeyboardInput.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.KeyboardInput.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Activity.HashKeyboardInput.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Activity.HashKeyboardInput.Mode },
            
            { RecordingRulesConstants.ProhibitionKeys.Tick.RecordMouseActionType.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.RecordMouseActionType.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ProcessName.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.ProcessName.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ExecutablePath.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.ExecutablePath.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ActiveWindow.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.ActiveWindow.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Tick.AppVersion.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.AppVersion.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Tick.CpuUsage.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.CpuUsage.Mode },
            { RecordingRulesConstants.ProhibitionKeys.Tick.MemoryUsage.GenerateKey(), RecordingRulesConstants.ProhibitionKeys.Tick.MemoryUsage.Mode }
        };
    }

    /// <summary>
    /// Static table of hard-coded flags; within one module the same setting name can differ, for
    /// example ElementFrameOnScreenshot is false while the other Dialog settings except none are
    /// true.
    /// </summary>
    private static Dictionary<string, bool> SetProhibitionKeysHasException()
    {
        // Every key added to the other two per-key tables needs an entry here too, or
        // IsProhibitionKeyHasException silently reports false for it.
        return new Dictionary<string, bool>
        {
            { RecordingRulesConstants.ProhibitionKeys.RequiringAdminRightsForExit.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.ShowNotification.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.UsingWebExtension.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.UsingSapProvider.GenerateKey(), false },
            
            { RecordingRulesConstants.ProhibitionKeys.Dialog.RecordMouseActionType.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.RecordScrollActionType.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.Screenshot.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.ElementFrameOnScreenshot.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.KeyboardInput.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Dialog.HashKeyboardInput.GenerateKey(), true },
            
            { RecordingRulesConstants.ProhibitionKeys.Activity.RecordMouseActionType.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Activity.RecordScrollActionType.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ProcessName.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ExecutablePath.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Activity.ActiveWindow.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Activity.AppVersion.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Activity.CpuUsage.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Activity.MemoryUsage.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Activity.KeyboardInput.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Activity.HashKeyboardInput.GenerateKey(), true },
            
            { RecordingRulesConstants.ProhibitionKeys.Tick.RecordMouseActionType.GenerateKey(), true },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ProcessName.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ExecutablePath.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Tick.ActiveWindow.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Tick.AppVersion.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Tick.CpuUsage.GenerateKey(), false },
            { RecordingRulesConstants.ProhibitionKeys.Tick.MemoryUsage.GenerateKey(), false }
        };
    }

    /// <summary>
    /// Module labels come from resource names built as RecordingMode followed by the module name.
    /// </summary>
    private Dictionary<string, string> SetModulesDisplayNames()
    {
        // These four literal keys are what GetUnitDisplayName matches against.
        return new Dictionary<string, string>
        {
            { "General", _localizer["RecordingModeGeneral"] },
            { "Dialog", _localizer["RecordingModeDialog"] },
            { "Activity", _localizer["RecordingModeActivity"] },
            { "Tick", _localizer["RecordingModeTick"] }
        };
    }

    /// <summary>
    /// Static; order values are fixed rather than derived from the insertion order of any table.
    /// </summary>
    private static Dictionary<string, int> SetModulesDisplayOrders()
    {
        // Uses the same four literal module names as SetModulesDisplayNames, so a new module must
        // be added to both to get a label and a position other than 0.
        return new Dictionary<string, int>
        {
            { "General", 0 },
            { "Dialog", 1 },
            { "Activity", 2 },
            { "Tick", 3 }
        };
    }
}
