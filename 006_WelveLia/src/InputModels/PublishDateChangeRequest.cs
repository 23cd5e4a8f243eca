/*
 * Requests a new, possibly null, publish date for a process version.
 */
namespace WelveLia.InputModels;

public class PublishDateChangeRequest
{
    public Guid ProcessId { get; set; }

    public int Version { get; set; }

    public DateTime? PublishDate { get; set; }
}
