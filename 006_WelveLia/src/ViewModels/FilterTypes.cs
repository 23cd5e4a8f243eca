namespace WelveLia.ViewModels;

/// <summary>
/// The filter-types resource: for each property type name, the names of the filters
/// (<see cref="WelveLia.Domain.ProcessModeling.Enums.FilterType"/>) it offers.
/// </summary>
public class FilterTypes : Dictionary<string, string[]>
{
}
