/*
 * Maps a task type string to the ModelTier to use for that task.
 */
using WelveLia.AI.Configuration;

namespace WelveLia.AI.Services.GuardRail;

public interface ITaskRouter
{
    ModelTier GetModelTier(string taskType);
}
