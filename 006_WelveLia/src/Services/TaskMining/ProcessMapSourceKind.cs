/*
 * Kind of source for a process map, process or operation, with the values pinned to 0 and 1.
 */
namespace WelveLia.Services.TaskMining;

public enum ProcessMapSourceKind
{
    Process = 0,
    Operation = 1,
}
