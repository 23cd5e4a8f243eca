/*
 * Immutable record of the last write time for one recorder id, tagged GlobalEntity.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.TaskMining.Entities;

[GlobalEntity]
public record RecorderLastWriteCacheEntry(int RecorderId, DateTime LastWrite);
