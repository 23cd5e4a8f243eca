/*
 * Condensed template view with names, change bans, a validation-error flag and the stages, without
 * the audit fields that ApprovalTemplateResponse carries.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.ViewModels.Approvals;

public class ApprovalTemplateLiteResponse
{
    public Guid Id { get; set; }
    
    public bool HasValidationError { get; set; }
    public string? TemplateName { get; set; }
    public string? ApprovalName { get; set; }
    public string? ApprovalDescription { get; set; }
    
    public required bool BanChangeApprovers { get; set; }
    public bool BanChangeApproverDeputies { get; set; }

    /// <summary>
    /// Neither required nor initialized, so it stays null unless the mapper assigns it.
    /// </summary>
    public List<ApprovalStageResponse> Stages { get; set; }
}
