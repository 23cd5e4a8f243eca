using System;

namespace WelveLia.ApiControllers.Identity.Dto;

/// <summary>
/// 管理员手动建议连接的请求体。
/// </summary>
/// <param name="UserId">目标系统账号 id。</param>
/// <param name="EmployeeRowId">目标员工 id。</param>
/// <param name="Reason">可选备注。</param>
public sealed record ProposeLinkRequest(
    Guid UserId,
    string EmployeeRowId,
    string? Reason);
