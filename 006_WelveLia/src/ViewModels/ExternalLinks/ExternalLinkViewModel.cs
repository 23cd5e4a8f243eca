/*
 * Full external-link record: name, ticket, owner, the process and version it refers to, and access
 * settings for authentication, an optional date limit and the enabled flag.
 */
namespace WelveLia.ViewModels.ExternalLinks;

public class ExternalLinkViewModel
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? Ticket { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public Guid ProcessId { get; set; }

    public int ProcessVersion { get; set; }

    public string ProcessName { get; set; } = null!;

    public bool IsAuthNeeded { get; set; }

    public bool IsDateLimited { get; set; }

    public DateTime? DateLimit { get; set; }

    public bool IsEnabled { get; set; }
}
