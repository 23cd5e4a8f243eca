/*
 * Defines recording prohibitions as pairs of a mode and a setting, whose string key is the two
 * names joined by a dot. CreateRecordingProhibition holds the pair and builds the key with
 * GenerateKey, while GetProhibitionObject parses such a key back into a record. Mode and Settings
 * hold the name strings, and ProhibitionKeys offers ready-made records grouped by mode, built from
 * those names. Records compare by value, so a parsed key equals the matching predefined instance.
 */
namespace WelveLia.Shared.Constants;

public class RecordingRulesConstants
{
    /// <summary>
    /// Splits on every dot and keeps the first two pieces, ignoring any extras, so
    /// "Dialog.Screenshot.x" yields Mode Dialog and Setting Screenshot. Neither part is checked
    /// against Mode or Settings, so "Foo.Bar" is accepted. A null key throws NullReferenceException
    /// from Split.
    /// </summary>
    public static CreateRecordingProhibition GetProhibitionObject(string prohibitionKey)
    {
        var parts = prohibitionKey.Split('.');
            
        // A key without a dot splits into one piece and is rejected, and so is the empty string.
        // "General." passes with an empty Setting.
        if (parts.Length < 2)
            throw new ArgumentException($"Recording prohibition key {prohibitionKey} is invalid.");
        
        // Round trip: GetProhibitionObject("Tick.CpuUsage") equals ProhibitionKeys.Tick.CpuUsage,
        // because none of the shown names contain a dot.
        var createProhibitionDto = new CreateRecordingProhibition(
            Mode: parts[0],
            Setting: parts[1]
        );
        return createProhibitionDto;
    }
    
    /// <summary>
    /// Each value equals its own name, so the first part of a key reads the same as the constant.
    /// </summary>
    public static class Mode
    {
        public const string General = "General";
        public const string Dialog = "Dialog";
        public const string Activity = "Activity";
        public const string Tick = "Tick";
    }
    
    /// <summary>
    /// These names are shared across modes. Which settings belong to a mode is decided only by the
    /// groups in ProhibitionKeys.
    /// </summary>
    public static class Settings
    {
        public const string RequireAdminRightsForExit = "RequireAdminRightsForExit";
        public const string ShowNotifications = "ShowNotifications";
        public const string UsingWebExtension = "UsingWebExtension";
        public const string UsingSapProvider = "UsingSapProvider";
        public const string RecordMouseActionType = "RecordMouseActionType";
        public const string RecordScrollActionType = "RecordScrollActionType";
        public const string Screenshot = "Screenshot";
        public const string ElementFrameOnScreenshot = "ElementFrameOnScreenshot";
        public const string KeyboardInput = "KeyboardInput";
        public const string HashKeyboardInput = "HashKeyboardInput";
        
        public const string ProcessName = "ProcessName";
        public const string ExecutablePath = "ExecutablePath";
        public const string ActiveWindow = "ActiveWindow";
        public const string AppVersion = "AppVersion";
        public const string CpuUsage = "CpuUsage";
        public const string MemoryUsage = "MemoryUsage";
    }
    
    /// <summary>
    /// There are four General entries at this level, six for Dialog, ten for Activity and seven for
    /// Tick. Each mode lists its own subset: Tick has no scroll or keyboard entries, and only
    /// Dialog has screenshot ones.
    /// </summary>
    public static class ProhibitionKeys
    {
        public static readonly CreateRecordingProhibition RequiringAdminRightsForExit =
            new(Mode: Mode.General, Setting: Settings.RequireAdminRightsForExit);
        public static readonly CreateRecordingProhibition ShowNotification =
            new(Mode: Mode.General, Setting: Settings.ShowNotifications);
        public static readonly CreateRecordingProhibition UsingWebExtension =
            new(Mode: Mode.General, Setting: Settings.UsingWebExtension);
        public static readonly CreateRecordingProhibition UsingSapProvider =
            new(Mode: Mode.General, Setting: Settings.UsingSapProvider);
        
        public static class Dialog
        {
            public static readonly CreateRecordingProhibition RecordMouseActionType =
                new(Mode: Mode.Dialog, Setting: Settings.RecordMouseActionType);
            public static readonly CreateRecordingProhibition RecordScrollActionType =
                new(Mode: Mode.Dialog, Setting: Settings.RecordScrollActionType);
            public static readonly CreateRecordingProhibition Screenshot =
                new(Mode: Mode.Dialog, Setting: Settings.Screenshot);
            public static readonly CreateRecordingProhibition ElementFrameOnScreenshot =
                new(Mode: Mode.Dialog, Setting: Settings.ElementFrameOnScreenshot);
            public static readonly CreateRecordingProhibition KeyboardInput =
                new(Mode: Mode.Dialog, Setting: Settings.KeyboardInput);
            public static readonly CreateRecordingProhibition HashKeyboardInput =
                new(Mode: Mode.Dialog, Setting: Settings.HashKeyboardInput);
        }
        
        public static class Activity
        {
            public static readonly CreateRecordingProhibition RecordMouseActionType =
                new(Mode: Mode.Activity, Setting: Settings.RecordMouseActionType);
            public static readonly CreateRecordingProhibition RecordScrollActionType =
                new(Mode: Mode.Activity, Setting: Settings.RecordScrollActionType);
            
            public static readonly CreateRecordingProhibition ProcessName =
                new(Mode: Mode.Activity, Setting: Settings.ProcessName);
            public static readonly CreateRecordingProhibition ExecutablePath =
                new(Mode: Mode.Activity, Setting: Settings.ExecutablePath);
            public static readonly CreateRecordingProhibition ActiveWindow =
                new(Mode: Mode.Activity, Setting: Settings.ActiveWindow);
            public static readonly CreateRecordingProhibition AppVersion =
                new(Mode: Mode.Activity, Setting: Settings.AppVersion);
            public static readonly CreateRecordingProhibition CpuUsage =
                new(Mode: Mode.Activity, Setting: Settings.CpuUsage);
            public static readonly CreateRecordingProhibition MemoryUsage =
                new(Mode: Mode.Activity, Setting: Settings.MemoryUsage);
            
            public static readonly CreateRecordingProhibition KeyboardInput =
                new(Mode: Mode.Activity, Setting: Settings.KeyboardInput);
            public static readonly CreateRecordingProhibition HashKeyboardInput =
                new(Mode: Mode.Activity, Setting: Settings.HashKeyboardInput);
        }

        public static class Tick
        {
            public static readonly CreateRecordingProhibition RecordMouseActionType =
                new(Mode: Mode.Tick, Setting: Settings.RecordMouseActionType);
            
            public static readonly CreateRecordingProhibition ProcessName =
                new(Mode: Mode.Tick, Setting: Settings.ProcessName);
            public static readonly CreateRecordingProhibition ExecutablePath =
                new(Mode: Mode.Tick, Setting: Settings.ExecutablePath);
            public static readonly CreateRecordingProhibition ActiveWindow =
                new(Mode: Mode.Tick, Setting: Settings.ActiveWindow);
            public static readonly CreateRecordingProhibition AppVersion =
                new(Mode: Mode.Tick, Setting: Settings.AppVersion);
            public static readonly CreateRecordingProhibition CpuUsage =
                new(Mode: Mode.Tick, Setting: Settings.CpuUsage);
            public static readonly CreateRecordingProhibition MemoryUsage =
                new(Mode: Mode.Tick, Setting: Settings.MemoryUsage);
        }
    }

    /// <summary>
    /// A positional record, so Mode and Setting are init-only and equality compares both strings.
    /// The static instances in ProhibitionKeys can therefore be shared without being changed.
    /// </summary>
    public record CreateRecordingProhibition(string Mode, string Setting)
    {
        /// <summary>
        /// This is the inverse of GetProhibitionObject only while neither part contains a dot. If
        /// Setting held one, parsing would cut the setting short at that dot.
        /// </summary>
        public string GenerateKey() => Mode + "." + Setting;
    }
}
