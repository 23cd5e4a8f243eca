/*
 * Describes one recorder unit: identity, status, timestamps, department, PsUrl and PsVersion. It
 * also holds a LicensedMode bit set, from which every Is* property is computed.
 */
using System.Text.Json.Serialization;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models;

public class TaskRecorderUnit
{
        public int Id { get; set; }
        public Guid GuidIdentifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string Department { get; set; }
        public string PsUrl { get; set; }
        public string PsVersion { get; set; }
        public LicensedMode LicensedMode { get; set; }
        public bool IsActivated =>  LicensedMode.HasFlag(LicensedMode.Activated);
        /// <summary>
        /// True only when both the licensed and the enabled bits are set. For example, a mode of
        /// Activated | LightRecorderLicensed makes IsActivated true but this false.
        /// </summary>
        public bool IsLightRecorderLicensedAndEnabled => LicensedMode.HasFlag(LicensedMode.LightRecorderLicensed)
                                                         && LicensedMode.HasFlag(LicensedMode.LightRecorderEnabled);
        /// <summary>
        /// Dark recording has separate licensed and enabled checks, unlike the single combined
        /// light property.
        /// </summary>
        public bool IsDarkRecorderLicensed => LicensedMode.HasFlag(LicensedMode.DarkRecorderLicensed);
        public bool IsDarkRecorderEnabled => LicensedMode.HasFlag(LicensedMode.DarkRecorderEnabled);
        public bool IsTickModeEnabled => LicensedMode.HasFlag(LicensedMode.TickModeEnabled);
}
