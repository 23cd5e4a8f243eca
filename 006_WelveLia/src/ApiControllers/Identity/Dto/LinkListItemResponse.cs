using System;

namespace WelveLia.ApiControllers.Identity.Dto;

/// <summary>
/// 管理员连接审计列表中的单行视图。包含账号、员工与连接本身的关键字段。
/// </summary>
public sealed record LinkListItemResponse(
    Guid LinkId,
    Guid UserId,
    string UserName,
    string? UserDisplayName,
    string? UserEmail,
    string EmployeeRowId,
    string EmployeeDisplayName,
    string? EmployeeDepartment,
    string Status,
    string Method,
    float Confidence,
    DateTimeOffset ProposedAt,
    DateTimeOffset? ConfirmedAt,
    DateTimeOffset? RejectedAt);
