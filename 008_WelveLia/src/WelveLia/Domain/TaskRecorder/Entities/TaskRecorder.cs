/*
 * Models a recorder endpoint with its identity, department and employee placement, calendar data,
 * linked monitors and projects, and license state. Every license and mode switch is a bit in one
 * LicensedMode value, read and written through the Is* flag properties; the light-recorder flag
 * moves two bits at once. Status is derived from LastSeen on each read, UpdateValidation merges
 * edits from another instance, and obsolete members keep older names readable.
 */
#nullable disable // the recorder's text columns are optional, as the migrations create them
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class TaskRecorder
{
    /// <summary>
    /// Holds only what the obsolete IsDarkRecorder setter writes, for example from JSON; it never
    /// changes LicensedMode, so that value reaches the flag bits only through UpdateValidation.
    /// </summary>
    private bool _isDarkRecorderBacking;
    [Key]
    public int Id { get; set; }
    public Guid GuidIdentifier { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Recomputed on each read against DateTime.UtcNow, so LastSeen must hold UTC: 90 seconds ago
    /// reads Online, exactly 120 seconds reads Offline because the test is strictly less than.
    /// </summary>
    public string Status => DateTime.UtcNow - LastSeen < TimeSpan.FromMinutes(2) ? "Online" : "Offline";
    public DateTime CreationTime { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime LastActivityDarkAt { get; set; }
    public DateTime LastActivityTickAt { get; set; }
    public string Department { get; set; }
    public string Position { get; set; }
    public string Employee { get; set; }
    public LinkedToOhsStatusType LinkedToOhsStatus { get; set; }
    public string DepartmentId { get; set; }
    public string PositionId { get; set; }
    public string EmployeeId { get; set; }
    public List<TaskRecordSeries> TaskRecordSeriesList { get; set; }
    public string Version { get; set; }
    [NotMapped]
    public bool IsVersionObsolete { get; set; }
    public int? LinkedToMonitorId { get; set; }
    public virtual TaskRecorder LinkedToMonitor { get; set; }
    [JsonIgnore]
    public virtual ICollection<TaskRecorderProject> TaskRecorderProjects { get; set; }
    [JsonIgnore]
    public virtual ICollection<TaskRecorder> LinkedMonitors { get; set; }
    [Obsolete]
    public List<DataCollectionRule> DataCollectionRules { get; set; }
    public bool IsDeleted { get; set; }
    public string RecorderTimeZone { get; set; }
    #region Привилегии записывающих
    /// <summary>
    /// Field HasDataIssues automaticaly set to true if some of parameters not colleted
    /// </summary>
    public bool HasDataIssues { get; set; }
    /// <summary>
    /// Left out of JSON and capped at 64 characters; DeviceId, UserIdentifier and UserSid are
    /// likewise hidden and capped at 128.
    /// </summary>
    [JsonIgnore]
    [MaxLength(64)]
    public string SecretCode { get; set; }
    /// <summary>
    /// Init-only: set at construction or in an object initializer, never changed afterwards by
    /// code.
    /// </summary>
    public string MachineName { get; init; }
    [JsonIgnore]
    [MaxLength(128)]
    public string DeviceId { get; set; }
    [JsonIgnore]
    [MaxLength(128)]
    public string UserIdentifier { get; set; }
    [JsonIgnore]
    [MaxLength(128)]
    public string UserSid { get; set; }
    public List<TaskRecorderSchedule> Schedules { get; set; }
    public List<TaskRecorderAbsence> Absences { get; set; }
    public string ExternalCalendarUrl { get; set; }
    public DateTime? LastSynced { get; set; }
    public int? DataModelId { get; set; }
    public virtual TaskRecorderDataModel DataModel { get; set; }

    /// <summary>
    /// All license and mode bits live here; the private setter leaves the Is* properties as the way
    /// outside code changes them.
    /// </summary>
    public TaskRecorderLicensedMode LicensedMode { get; private set; }
    /// <inheritdoc cref="WelveLia.Domain.TaskRecorder.Enums.TaskRecorderLicensedMode.Activated"/>
    [NotMapped]
    public bool IsActivated
    {
        get => LicensedMode.HasFlagFast(TaskRecorderLicensedMode.Activated);
        // True ORs in the Activated bit and false masks it out, leaving the other bits untouched;
        // the dark and tick setters work the same way.
        set => LicensedMode = value
            ? LicensedMode | TaskRecorderLicensedMode.Activated
            : LicensedMode & ~TaskRecorderLicensedMode.Activated;
    }
    /// <inheritdoc cref="WelveLia.Domain.TaskRecorder.Enums.TaskRecorderLicensedMode.LightRecorderLicensed"/>
    /// <inheritdoc cref="WelveLia.Domain.TaskRecorder.Enums.TaskRecorderLicensedMode.LightRecorderEnabled"/>

    [NotMapped]
    public bool IsLightRecorderLicensedAndEnabled
    {
        get
        {
            const TaskRecorderLicensedMode FullControl =
                TaskRecorderLicensedMode.LightRecorderLicensed |
                TaskRecorderLicensedMode.LightRecorderEnabled;
            // Both bits must be set: a recorder with only LightRecorderLicensed reads false.
            return (LicensedMode & FullControl) == FullControl;
        }
        set
        {
            const TaskRecorderLicensedMode Mask =
                TaskRecorderLicensedMode.LightRecorderLicensed |
                TaskRecorderLicensedMode.LightRecorderEnabled;
            // Setting false clears both bits, so turning light recording off also removes its
            // license bit.
            if (value)
                LicensedMode |= Mask;
            else
                LicensedMode &= ~Mask;
        }
    }
    /// <inheritdoc cref="WelveLia.Domain.TaskRecorder.Enums.TaskRecorderLicensedMode.DarkRecorderLicensed"/>
    [NotMapped]
    public bool IsDarkRecorderLicensed
    {
        get => LicensedMode.HasFlagFast(TaskRecorderLicensedMode.DarkRecorderLicensed);
        set => LicensedMode = value
            ? LicensedMode | TaskRecorderLicensedMode.DarkRecorderLicensed
            : LicensedMode & ~TaskRecorderLicensedMode.DarkRecorderLicensed;
    }
    /// <inheritdoc cref="WelveLia.Domain.TaskRecorder.Enums.TaskRecorderLicensedMode.DarkRecorderEnabled"/>
    [NotMapped]
    public bool IsDarkRecorderEnabled
    {
        // Tracked apart from DarkRecorderLicensed, and no setter checks one against the other, so
        // enabled can be true without a license.
        get => LicensedMode.HasFlagFast(TaskRecorderLicensedMode.DarkRecorderEnabled);
        set => LicensedMode = value
            ? LicensedMode | TaskRecorderLicensedMode.DarkRecorderEnabled
            : LicensedMode & ~TaskRecorderLicensedMode.DarkRecorderEnabled;
    }
    /// <inheritdoc cref="WelveLia.Domain.TaskRecorder.Enums.TaskRecorderLicensedMode.TickModeEnabled"/>
    [NotMapped]
    public bool IsTickModeEnabled
    {
        get => LicensedMode.HasFlagFast(TaskRecorderLicensedMode.TickModeEnabled);
        set => LicensedMode = value
            ? LicensedMode | TaskRecorderLicensedMode.TickModeEnabled
            : LicensedMode & ~TaskRecorderLicensedMode.TickModeEnabled;
    }
    /// <summary>
    /// Merges edits from updatedTask: Department, Position and Description are copied whenever
    /// non-null, so an empty string clears them, while Name needs a non-empty value. Both flag
    /// assignments run unconditionally, so an incoming object left at defaults turns dark and tick
    /// mode off.
    /// </summary>
    public void UpdateValidation(TaskRecorder updatedTask)
    {
        // EmployeeId and PositionId are never updated
        if (updatedTask.Department != null)
            Department = updatedTask.Department;
        if (updatedTask.Position != null)
            Position = updatedTask.Position;
        if (!string.IsNullOrEmpty(updatedTask.Name))
            Name = updatedTask.Name;
        if (updatedTask.Description != null)
            Description = updatedTask.Description;
        // IsDarkRecorder on the incoming object is its backing field OR its enabled bit, so a
        // payload with isDarkRecorder set to true switches dark recording on here.
        IsDarkRecorderEnabled = updatedTask.IsDarkRecorder;
        IsTickModeEnabled = updatedTask.IsTickModeEnabled;
    }
    #endregion
    #region Deprecated properties

    /// <summary>
    /// Indicates whether the recorder is activated.
    /// </summary>
    [Obsolete("Use IsActivated instead")]
    [NotMapped]
    public bool Activated => IsActivated;

    /// <summary>
    /// Indicates whether the recorder is licensed for Light recording
    /// and Light recording is enabled.
    /// </summary>
    [Obsolete("Use IsLightRecorderLicensedAndEnabled instead")]
    [NotMapped]
    public bool LightRecorderLicensed => IsLightRecorderLicensedAndEnabled;

    /// <summary>
    /// Indicates whether the recorder is licensed for Dark recording.
    /// </summary>
    [Obsolete("Use IsDarkRecorderLicensed instead")]
    [NotMapped]
    public bool DarkRecorderLicensed => IsDarkRecorderLicensed;

    /// <summary>
    /// Indicates whether the recorder is in dark mode.
    /// </summary>
    [Obsolete("Use IsDarkRecorderEnabled instead")]
    [JsonInclude]
    [JsonPropertyName("isDarkRecorder")]
    [NotMapped]
    public bool IsDarkRecorder
    {
        // Because of the OR, writing false here cannot make the getter false while
        // IsDarkRecorderEnabled is true.
        get => _isDarkRecorderBacking || IsDarkRecorderEnabled;
        set => _isDarkRecorderBacking = value;
    }
    #endregion
}
