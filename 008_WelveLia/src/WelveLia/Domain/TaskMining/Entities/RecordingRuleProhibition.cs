/*
 * One prohibition under a recording rule, with an optional key fixed at initialization, its parent
 * rule and the exceptions that exempt filters from it.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskMining.Entities;

public class RecordingRuleProhibition
{
    [Key]
    public Guid Id { get; private set; } = Guid.NewGuid();
    
    public string? ProhibitionKey { get; init; }

    public Guid RecordingRuleId { get; set; }
    public RecordingRule RecordingRule { get; set; }
    
    public List<RecordingProhibitionException> Exceptions { get; set; } = new();
}
