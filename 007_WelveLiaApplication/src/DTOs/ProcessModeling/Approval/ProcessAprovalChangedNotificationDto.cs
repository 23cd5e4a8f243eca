namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     DTO pre notifikáciu o zmene schvaľovaní
/// </summary>
public class ProcessAprovalChangedNotificationDto
{
    /// <summary>
    ///     Identifikátor návrhu s upraveným schvaľovaním
    /// </summary>
    public Guid ProcessId { get; set; }
}
