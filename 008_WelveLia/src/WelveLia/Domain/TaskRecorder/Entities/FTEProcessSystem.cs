/*
 * Rates one system used in an FTE process estimate.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class FTEProcessSystem
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public bool ReadyScripts { get; set; }
    public string TypeInteraction { get; set; }
    public bool TestData { get; set; }
    public double SystemGrade { get; set; }
    /// <summary>
    /// Ignored in JSON because FteProcessEstimate lists its systems, and following both links would
    /// loop.
    /// </summary>
    [JsonIgnore]
    public FteProcessEstimate FteProcess { get; set; }

}
