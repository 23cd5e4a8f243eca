/*
 * Kinds of change to a process-model tree node, with explicit values from 1.
 */
using MongoDB.Bson;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

namespace WelveLia.Application.DTOs.ProcessModeling.Tree;

public enum TreeChangeType
{
    Added = 1,      // Узел был добавлен
    Removed = 2,    // Удалён
    Moved = 3,      // Перемещён
    Renamed = 4,    // Переименован
    /// <summary>
    /// Status and level changes are tracked apart from structural moves and renames.
    /// </summary>
    StatusChanged = 5, // Активность
    LevelChanged = 6 // Уровень
}
