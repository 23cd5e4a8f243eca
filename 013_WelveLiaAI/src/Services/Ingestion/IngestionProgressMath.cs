using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Pure-math helpers that translate the byte/row counters of an
/// <see cref="IngestionJob"/> into stage-local and overall percentages
/// that the UI renders in progress bars.
/// </summary>
/// <remarks>
/// The Writing stage maps onto the first 90 percent of the overall progress
/// bar; Validating and Launching take fixed positions after it. When
/// <see cref="IngestionJob.BytesTotal"/> is known the percentages are
/// byte-accurate; otherwise we fall back to a row-count estimate.
/// </remarks>
public static class IngestionProgressMath
{
    /// <summary>Stage weight of the binary write phase.</summary>
    private const int WritingWeight = 90;

    /// <summary>Overall percent at the start of Validating.</summary>
    private const int ValidatingOverall = 90;

    /// <summary>Overall percent at the start of Launching.</summary>
    private const int LaunchingOverall = 95;

    /// <summary>
    /// Returns a 0–100 percentage that reflects the progress of the
    /// active stage, or <c>null</c> when the stage has no meaningful
    /// denominator. Byte-accurate when the total upload size is known,
    /// row-count fallback otherwise.
    /// </summary>
    public static int? StagePercent(IngestionJob job)
    {
        // Parsing, Validating and Launching have no stage-local denominator and report null, while
        // OverallPercent gives them fixed positions.
        return job.Stage switch
        {
            IngestionStage.Queued => 0,
            IngestionStage.Writing => ReadPercent(job),
            IngestionStage.Done => 100,
            _ => null
        };
    }

    /// <summary>
    /// Returns the overall 0–100 percentage. Bands:
    /// Queued=0, Parsing=0, Writing≤90, Validating=90, Launching=95, Done=100.
    /// </summary>
    public static int? OverallPercent(IngestionJob job)
    {
        // Writing scales the read percent into 0–90; for example, 50 percent read gives 50 * 90 /
        // 100 = 45.
        return job.Stage switch
        {
            IngestionStage.Queued => 0,
            IngestionStage.Parsing => 0,
            IngestionStage.Writing => ReadPercent(job) is { } w ? w * WritingWeight / 100 : null,
            IngestionStage.Validating => ValidatingOverall,
            IngestionStage.Launching => LaunchingOverall,
            IngestionStage.Done => 100,
            _ => null
        };
    }

    /// <summary>
    /// Byte-accurate when <see cref="IngestionJob.BytesTotal"/> is known;
    /// falls back to a row-count estimate otherwise. <c>null</c> when
    /// neither signal is available yet.
    /// </summary>
    private static int? ReadPercent(IngestionJob job)
    {
        // Bytes take priority only once some have been read; with BytesRead at 0 this falls
        // through to the row estimate.
        if (job.BytesTotal is > 0 && job.BytesRead > 0)
            return Ratio(job.BytesRead, job.BytesTotal.Value);
        if (job.RowsTotalEstimate is > 0)
            return Ratio(job.RowsParsed, job.RowsTotalEstimate.Value);
        return null;
    }

    private static int? Ratio(long done, long total)
    {
        if (total <= 0) return null;
        // Integer division truncates, so 999 of 1000 gives 99. The clamp caps counters that
        // overrun their total at 100.
        return (int)Math.Clamp(done * 100L / total, 0, 100);
    }
}
