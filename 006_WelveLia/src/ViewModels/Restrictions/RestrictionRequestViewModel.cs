/*
 * Restriction request naming an application by id, with name, description and enabled flag.
 */
namespace WelveLia.ViewModels.Restrictions;

public class RestrictionRequestViewModel
{
    public int ApplicationId { get; set; }

    public string? Name { get; set; }
    public string? Description { get; set; }

    public bool IsEnabled { get; set; }
}
