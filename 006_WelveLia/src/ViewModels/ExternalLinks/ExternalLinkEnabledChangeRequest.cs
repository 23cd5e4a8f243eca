/*
 * Request body naming the external link whose enabled state changes.
 */
namespace WelveLia.ViewModels.ExternalLinks;

public class ExternalLinkEnabledChangeRequest
{
    public Guid LinkId { get; set; }
}
