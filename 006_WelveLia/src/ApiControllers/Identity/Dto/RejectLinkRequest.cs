namespace WelveLia.ApiControllers.Identity.Dto;

/// <summary>
/// 驳回一条连接的请求体。
/// </summary>
public sealed record RejectLinkRequest(string? Reason);
