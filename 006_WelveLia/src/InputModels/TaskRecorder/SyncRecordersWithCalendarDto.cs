/*
 * Pairs the recorder ids to sync with an external calendar URL; only the ids are marked Required.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public record SyncRecordersWithCalendarDto([property: Required] List<int> RecorderIds, string ExternalCalendarUrl);
