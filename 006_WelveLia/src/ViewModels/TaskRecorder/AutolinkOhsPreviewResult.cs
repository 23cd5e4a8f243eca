/*
 * Immutable result pairing the proposed link requests with a count of skipped duplicates.
 */
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.ViewModels.TaskRecorder;

public sealed record AutolinkOhsPreviewResult(IReadOnlyList<LinkTaskRecorderToOhsRequest> Data, int IgnoredDuplicatesCount);
