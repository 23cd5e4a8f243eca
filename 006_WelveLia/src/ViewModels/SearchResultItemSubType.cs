/*
 * Search result subtypes with no explicit values, so they count from 0 to 5 in order. Inserting or
 * reordering members shifts those numbers.
 */
namespace WelveLia.ViewModels;

public enum SearchResultItemSubType
{
    TaskMonitorTask,
    TaskMonitorProject,
    TaskMonitorRecorder,
    TaskMonitorWorkingPrograms,
    Directory,
    DirectoryCell
}
