/*
 * Holds UI usage counters for telemetry. Every member is nullable, so a collector can leave any
 * figure unset, and each dictionary maps a string key to an integer count.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining
{
  public class UiUsageMetrics
  {
    /// <summary>
    /// No fixed set of keys is defined here; the dictionaries keep whatever string keys the
    /// producer supplies.
    /// </summary>
    public Dictionary<string, int>? TabViews { get; set; }
    public Dictionary<string, int>? TabViewsUniqueUsers { get; set; }
    public Dictionary<string, int>? ActiveUsers { get; set; }
    public Dictionary<string, int>? FiltersUsed { get; set; }
    public int? FullPeriodSelected { get; set; }
    public int? NonCurrentEpochViews { get; set; }
    public Dictionary<string, int>? ViewToggles { get; set; }
    public int? ThemeFilterUsed { get; set; }
    public int? EmployeeDayOpened { get; set; }
    public int? ProcessCardOpened { get; set; }
    public int? GoToCandidateClicked { get; set; }
    public int? TableSettingsChanged { get; set; }
    public Dictionary<string, int>? EmptyStateViews { get; set; }
  }
}
