/*
 * Immutable result handed to callers for one stored chat attachment. It carries sniffed columns
 * and preview rows as ready lists, not the JSON kept on the entity.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.ChatAttachments;

public sealed record ChatAttachmentRef(
    Guid Id,
    Guid SessionId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string SniffedKind,
    IReadOnlyList<string> SniffedColumns,
    IReadOnlyList<IReadOnlyDictionary<string, string>> PreviewRows,
    int RowCountEstimate,
    ChatAttachmentStatus Status,
    DateTime CreatedAt,
    DateTime ExpiresAt);
