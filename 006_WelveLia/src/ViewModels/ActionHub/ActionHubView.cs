/*
 * Base view that carries the acting user's id for hub events that derive from it.
 */
namespace WelveLia.ViewModels.ActionHub;

public class ActionHubView
{
    public Guid UserId { get; set; }
}
