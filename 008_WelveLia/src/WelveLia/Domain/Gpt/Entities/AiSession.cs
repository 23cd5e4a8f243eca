/*
 * Holds one AI chat session as a keyed entity: its messages, pin and sort state, summary, status
 * and audit fields.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Domain.Gpt.Entities;

public class AiSession
{
    [Key]
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public bool IsPinned { get; set; }
    public DateTime? PinnedOn { get; set; }
    public int? SortOrder { get; set; }
    /// <summary>
    /// Leaf of the active branch; walking parent links from it to the root, as
    /// AiConversationBranch.Resolve does, yields that branch.
    /// </summary>
    public Guid? ActiveLeafMessageId { get; set; }
    public List<AiSessionMessage> Messages { get; set; } = null!;
    public string? SerializedThread { get; set; }
    public string? StateJson { get; set; }
    public string? ConversationSummary { get; set; }
    public Guid? SummaryUpToMessageId { get; set; }
    public AiCallbackStatus Status { get; set; } = AiCallbackStatus.Ready;
    public Guid CreatedBy { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction unless set.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    public Guid LastModifiedBy { get; set; }
    public DateTime? LastModifiedOn { get; set; }
    public DateTime? DeletedOn { get; set; }
    public Guid? DeletedBy { get; set; }
}
