namespace WelveLia.Services.TaskMining;

/// <summary>
/// Sort state of a recorder grid; the first sort descriptor orders the list.
/// </summary>
public class GridState
{
    public List<GridSortDescriptorModel> SortDescriptors { get; set; } = new();
}

public class GridSortDescriptorModel
{
    public string Member { get; set; } = "";
    public string SortDirection { get; set; } = "";
}

public static class SortDirection
{
    public const string Descending = "desc";
}

public static class ApplicationConstants
{
    public const string SortDescType = SortDirection.Descending;
    public const StringComparison DefaultComparison = StringComparison.OrdinalIgnoreCase;
}
