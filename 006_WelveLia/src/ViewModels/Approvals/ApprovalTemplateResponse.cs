/*
 * Full approval template as returned to clients, with its texts, stages, publishing and change-ban
 * flags, and creator and last-modifier audit data.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.ViewModels.Approvals;

public class ApprovalTemplateResponse
{
    public Guid Id { get; set; }
    public string TemplateName { get; set; }
    public string ApprovalName { get; set; }
    public string ApprovalDescription { get; set; }
    public List<ApprovalStageResponse> Stages { get; set; }
    public bool PublishImmediately { get; set; }
    /// <summary>
    /// Marked required, so every initializer must set it explicitly.
    /// </summary>
    public required bool BanChangeApprovers { get; set; }
    public bool BanChangeApproverDeputies { get; set; }
    
    public Guid CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
    public Guid LastModifiedBy { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedOn, so a template can report no modification time.
    /// </summary>
    public DateTime? LastModifiedOn { get; set; }
}
