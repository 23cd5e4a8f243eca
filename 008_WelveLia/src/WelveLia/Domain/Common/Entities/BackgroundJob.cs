using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Domain.Common.Entities;

/// <summary>
/// A job run in the background; the row tracks its state until it finishes or fails.
/// </summary>
[Table("background_jobs", Schema = "public")]
public class BackgroundJob
{
    [Key]
    [Column("id")]
    public Guid Id { get; set; }
    [Column("type")]
    public BackgroundJobTypes Type { get; set; }
    [Column("action")]
    public BackgroundJobActions Action { get; set; }
    [Column("status")]
    public BackgroundJobStatus Status { get; set; }
    [Column("wait_until_finished")]
    public bool WaitUntilFinished { get; set; }
    [Column("custom_id")]
    public Guid? CustomId { get; set; }
    [Column("custom_sub_type")]
    public string? CustomSubType { get; set; }
}
