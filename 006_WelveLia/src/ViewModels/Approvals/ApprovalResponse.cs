/*
 * One approver in a stage. Id and Order are required in every initializer, and the deputies list
 * is optional.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.ViewModels.Approvals;

public class ApprovalResponse
{
    public required Guid Id { get; set; }
    public required uint Order { get; set; }
    public List<Guid>? Deputies { get; set; }
}
