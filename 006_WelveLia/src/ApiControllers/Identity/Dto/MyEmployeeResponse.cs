using System;

namespace WelveLia.ApiControllers.Identity.Dto;

/// <summary>
/// 当前登录用户自己的员工连接状态。
/// </summary>
/// <param name="LinkId">连接记录 id。</param>
/// <param name="Status">连接状态。</param>
/// <param name="Method">连接方式。</param>
/// <param name="Confidence">置信度。</param>
/// <param name="Employee">员工详情。</param>
/// <param name="ProposedAt">连接提出时间。</param>
/// <param name="ConfirmedAt">连接确认时间。</param>
public sealed record MyEmployeeResponse(
    Guid? LinkId,
    string Status,
    string Method,
    float Confidence,
    EmployeeDetailDto? Employee,
    DateTimeOffset? ProposedAt,
    DateTimeOffset? ConfirmedAt);
