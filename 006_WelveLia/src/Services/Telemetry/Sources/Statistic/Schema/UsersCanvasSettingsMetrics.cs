/*
 * Six int values for users' canvas settings, fixed after initialization because every property is
 * init-only.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public class UsersCanvasSettingsMetrics
{
    public int ShowGrid { get; init; }
    public int SnapToGrid { get; init; }
    public int Smartlines { get; init; }
    public int ShowProperties { get; init; }
    public int AutoSizeElements { get; init; }
    public int CanvasZoomOnMouseLeft { get; init; }
}
