/*
 * Lists notification ids for a read request, and is null when omitted.
 */
namespace WelveLia.InputModels;

public class NotificationReadRequest
{
    public List<Guid>? Ids { get; set; }
}
