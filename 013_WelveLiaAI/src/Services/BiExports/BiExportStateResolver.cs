/*
 * Maps a stored BI export and the current source fingerprint to a display state. Several stored
 * statuses collapse into one state, and a Ready export can still count as stale.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.BiExports;

/// <summary>
/// Вычислимое состояние выгрузки: Ready при расхождении фингерпринта или версии схемы
/// означает NeedsRefresh.
/// </summary>
public static class BiExportStateResolver
{
    public static BiExportState Resolve(BiExport? export, string currentFingerprint)
    {
        // A missing export yields NotGenerated. Ready stays Ready only if its published
        // fingerprint matches and its schema version is 1; otherwise it becomes NeedsRefresh. Any
        // unlisted status throws.
        return export?.Status switch
        {
            null => BiExportState.NotGenerated,
            BiExportStatus.Pending or BiExportStatus.Queued => BiExportState.Queued,
            BiExportStatus.Processing or BiExportStatus.Running or BiExportStatus.Generating => BiExportState.Generating,
            BiExportStatus.Failed => BiExportState.Failed,
            BiExportStatus.Ready => export.PublishedSourceFingerprint != currentFingerprint
                || export.PublishedSchemaVersion != 1
                    ? BiExportState.NeedsRefresh
                    : BiExportState.Ready,
            _ => throw new ArgumentOutOfRangeException(nameof(export), export?.Status, "Unknown BI export status"),
        };
    }
}
