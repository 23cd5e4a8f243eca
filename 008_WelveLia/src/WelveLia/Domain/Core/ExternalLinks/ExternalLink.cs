namespace WelveLia.Domain.Core.ExternalLinks;

/// <summary>A shared link to a process: whoever holds the ticket may open it while it is enabled and not past its date limit.</summary>
public class ExternalLink
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Ticket { get; set; }
    public string? OwnerId { get; set; }
    public Guid ProcessId { get; set; }
    public int ProcessVersion { get; set; }
    public bool IsAuthNeeded { get; set; }
    public bool IsDateLimited { get; set; }
    public DateTime? DateLimit { get; set; }
    public bool IsEnabled { get; set; }
}
