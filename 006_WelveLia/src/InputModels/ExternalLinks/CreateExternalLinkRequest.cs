/*
 * Defines a new named link to a process, with an authentication flag and an optional date limit.
 */
namespace WelveLia.InputModels.ExternalLinks;

public class CreateExternalLinkRequest
{
    public string Name { get; set; }

    public bool IsAuthNeeded { get; set; }

    public bool IsDateLimited { get; set; }

    public DateTime? DateLimit { get; set; }

    public Guid ProcessId { get; set; }
}
