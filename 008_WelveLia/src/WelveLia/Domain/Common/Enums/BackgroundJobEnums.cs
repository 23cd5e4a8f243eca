namespace WelveLia.Domain.Common.Enums;

public enum BackgroundJobTypes
{
    Queued = 0
}

public enum BackgroundJobActions
{
    ExecuteMarkingLogProject = 0
}

public enum BackgroundJobStatus
{
    Running = 0,
    Finished = 1,
    Failed = 2
}
