using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Models.Requests;

/// <summary>
/// フローチャートインポートリクエスト
/// </summary>
public record MapImportRequest : IResourceRequest
{
    /// <summary>
    /// プロセスマップの表記法
    /// </summary>
    /// <example>Auto</example>
    public string? Notation { get; init; }

    /// <summary>
    /// プロセスマップ ID
    /// </summary>
    /// <example>b45d8891-d16b-4602-83b1-30f6cbec2832</example>
    [Required]
    public required Guid MapId { get; init; }

    /// <summary>
    /// プランID
    /// </summary>
    /// <example>e7f3c2b1-9c4a-4c2d-8f3e-1a2b3c4d5e6f</example>
    [Required]
    public required Guid BranchId { get; init; }

    /// <summary>
    /// アクションID
    /// </summary>
    /// <example>3212a02c-8bd3-45c3-8f3c-46516eae9b12</example>
    [Required]
    public required Guid ActionId { get; init; }

    /// <summary>
    /// アクセスファイル
    /// </summary>
    [Required]
    public required IFormFile File { get; init; }

    /// <summary>
    /// 子プロセスマップのインポート
    /// </summary>
    /// <example>true</example>
    public bool ImportChildMap { get; init; }

    /// <summary>
    /// コメントのインポート
    /// </summary>
    /// <example>true</example>
    public bool ImportComments { get; init; }

    /// <summary>
    /// 個別プロパティのインポート
    /// </summary>
    /// <example>true</example>
    public bool ImportOssProps { get; init; }

    /// <summary>
    /// Visioインポート比較（キー:ステンシルID／値:フローチャートID）
    /// </summary>
    /// <example>{ 1: "4328e578-fe87-5922-8df7-08a4ee9fc695", 2: "bb1e6208-8b55-5eb1-aa55-e59bafa309c1", 3: "53c6aaaa-4a47-5cbe-a702-06a38b352bef" }</example>
    public Dictionary<int, string> VisioComparison { get; init; } = [];

    /// <inheritdoc />
    public string GetResourceId() => MapId.ToString();
}
