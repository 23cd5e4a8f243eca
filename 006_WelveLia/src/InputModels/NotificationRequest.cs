
/*
 * Carries an optional notification id to load from.
 */
namespace WelveLia.InputModels;

public class NotificationRequest
{
    public Guid? LoadFromId { get; set; }
}
