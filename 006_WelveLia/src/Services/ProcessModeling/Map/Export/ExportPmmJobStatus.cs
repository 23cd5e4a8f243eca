/*
 * Stages of a .pmm export job are numbered from 1, so a default value of 0 matches no member.
 */
namespace WelveLia.Services.ProcessModeling.Map.Export;

public enum ExportPmmJobStatus
{
    LoadingConfiguration = 1,

    LoadingRootMap = 2,

    LoadingChildren = 3,

    LoadingChildrenProperties = 4,

    LoadingComments = 5,

    BuildingFile = 6,

    Completed = 7,

    Failed = 8,

    Cancelled = 9,
}
