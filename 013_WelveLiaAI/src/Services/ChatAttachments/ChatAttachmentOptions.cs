using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.ChatAttachments;

/// <summary>Limits and storage of files attached to an AI chat (section Ai:ChatAttachments).</summary>
public sealed class ChatAttachmentOptions
{
    public string StorageRoot { get; set; } = Path.Combine(Path.GetTempPath(), "welvelia-chat-attachments");
    public long MaxFileSizeBytes { get; set; } = 100L * 1024 * 1024;
    public int MaxPendingPerSession { get; set; } = 5;
    /// <summary>How long an attachment in a status is kept before cleanup.</summary>
    public Dictionary<ChatAttachmentStatus, TimeSpan> TtlByStatus { get; set; } = new()
    {
        [ChatAttachmentStatus.Pending] = TimeSpan.FromHours(24),
        [ChatAttachmentStatus.Reserving] = TimeSpan.FromHours(1),
        [ChatAttachmentStatus.Consumed] = TimeSpan.FromDays(7),
        [ChatAttachmentStatus.Failed] = TimeSpan.FromDays(1),
        [ChatAttachmentStatus.Expired] = TimeSpan.FromDays(1),
    };
    /// <summary>Event-log files: CSV and Excel, by content type or lowercased extension with its dot.</summary>
    public HashSet<string> AllowedContentTypes { get; set; } = new(StringComparer.OrdinalIgnoreCase)
        { "text/csv", "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" };
    public HashSet<string> AllowedExtensions { get; set; } = [".csv", ".xlsx", ".xls"];
}
