/*
 * A base type for hypotheses with a title, recommendation, justification, approval state, AI flag
 * and audit fields, keyed by a random Guid.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.Common.Entities.Hypothesis;

public abstract class EntityAiHypothesis
{
    [Key]
    public Guid Id { get; protected set; } = Guid.NewGuid();
    
    public required string Title { get; set; } = string.Empty;
    
    public string Recommendation { get; set; } = string.Empty;
    
    public string Justification { get; set; } = string.Empty;
    
    
    /// <summary>
    /// The nullable type gives three states, so null stays distinct from false.
    /// </summary>
    public bool? IsApproved { get; set; }
    
    public bool IsAI { get; set; }
    
    public Guid CreatedBy { get; set; }
    
    /// <summary>
    /// Unlike AuditableEntity, nothing here sets this automatically, so callers must assign it.
    /// </summary>
    public DateTime CreatedOn { get; set; }
    
    public Guid LastModifiedBy { get; set; }
    
    public DateTime? LastModifiedOn { get; set; }
}
