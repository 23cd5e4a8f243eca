namespace WelveLia.ViewModels.Restrictions;

/// <summary>A recording restriction on one application; RestrictionProfile fills it by name from RestrictionRequestViewModel.</summary>
public class Restriction
{
    public int Id { get; set; }
    public int ApplicationId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
}
