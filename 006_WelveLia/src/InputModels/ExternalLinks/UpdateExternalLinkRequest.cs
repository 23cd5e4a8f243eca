/*
 * Has the same fields as the create request, plus the Id of the existing link being changed.
 */
namespace WelveLia.InputModels.ExternalLinks;

public class UpdateExternalLinkRequest
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public bool IsAuthNeeded { get; set; }

    public bool IsDateLimited { get; set; }

    public DateTime? DateLimit { get; set; }

    public Guid ProcessId { get; set; }
}
