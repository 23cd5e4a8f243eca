/*
 * Records a recorder's machine and session details at an event time, with network addresses stored
 * comma-joined.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class MetadataDimensional
{
    [Key]
    public int Id { get; set; }
    public DateTime EventTime { get; set; }
    /// <summary>
    /// Obsolete as an error, so any code using it fails to compile; UserTaskRecordId replaces it.
    /// </summary>
    [Obsolete("Use UserTaskRecordId", true)]
    public int? TaskRecordId { get; set; }
    public int? UserTaskRecordId { get; set; }
    public string UserName { get; set; }
    public string MachineName { get; set; }
    public string Guid { get; set; }
    public string OsVersion { get; set; }
    public string RecorderVersion { get; set; }
    public int ScreenHeight { get; set; }
    public int ScreenWidth { get; set; }

    [JsonIgnore]
    public string NetworkIps;

    public int? RecorderId { get; set; }
    public TaskRecorder Recorder { get; set; }

    [NotMapped]
    public List<string> NetworkIpsList
    {
        get => NetworkIps?.Split(",").ToList();
        // A null list is stored as an empty string, which then reads back through the getter as
        // one empty item rather than null.
        set => NetworkIps = value != null ? string.Join(",", value) : "";
    }
}
