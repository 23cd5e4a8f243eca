/*
 * Describes one notification to create: its type, text, related process and project, recipients,
 * initiator and optional error details.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.InputModels;

public class NotificationCreateRequest
{
    public string? HttpHostName { get; set; }

    public NotificationType Type { get; set; }

    public string? Description { get; set; }

    public string? Title { get; set; }

    public Guid Identificator { get; set; }

    public int IdentificatorValue { get; set; }

    public string? ProcessName { get; set; }

    public bool? IsApproved { get; set; }

    public long ProjectId { get; set; }

    public string? ProjectName { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is non-null unless a caller assigns null.
    /// </summary>
    public IEnumerable<Guid> ToUsers { get; set; } = new List<Guid>();

    public Guid? InitiatorUserId { get; set; }

    /// <summary>
    /// Init-only, so it can be set only while the object is created.
    /// </summary>
    public string? Comment { get; init; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetail { get; set; }
}
