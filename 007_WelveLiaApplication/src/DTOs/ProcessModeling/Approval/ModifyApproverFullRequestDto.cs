using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Reprezentuje request na upravenie schvaľovateľov šablóny.
/// </summary>
public sealed class ModifyApproverFullRequestDto : IResourceRequest
{
    /// <summary>
    ///     Identifikátor procesu.
    /// </summary>
    public Guid ProcessId { get; set; }
    
    /// <summary>
    ///     Kolekcia schvaľovateľov.
    /// </summary>
    public IEnumerable<ApproverDto> Approvers { get; set; }

    /// <summary>
    ///     Identifikátor reprezentujúci zdroj.
    /// </summary>
    /// <returns>The resource identifier.</returns>
    public string GetResourceId()
    {
        // The process id doubles as the resource id, in Guid's default "D" format: 32 lowercase
        // hex digits with four hyphens.
        return ProcessId.ToString();
    }
}
