/*
 * Compact external-link result: id, plus optional ticket and success text.
 */
namespace WelveLia.ViewModels.ExternalLinks;

public class ExternalLinkShortViewModel
{
    public Guid Id { get; set; }
    public string? Ticket { get; set; }
    public string? Success { get; set; }
}
