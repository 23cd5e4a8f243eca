namespace WelveLia.Shared.Models.Approvals;

/// <summary>
/// Принцип успешного утверждения
/// </summary>
public enum ApprovalSuccessPrinciple
{
    /// <summary>
    /// Процент утвержденных
    /// </summary>
    Percentage = 1,

    /// <summary>
    /// Все утвердили
    /// </summary>
    AllApprove
}
