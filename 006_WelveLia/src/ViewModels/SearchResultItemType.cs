/*
 * Search result types with fixed, gapped values from 2 to 10. The values 0, 1 and 5 match no
 * member.
 */
namespace WelveLia.ViewModels;

public enum SearchResultItemType
{
    Map = 2,
    Registry = 3,
    Directory = 4,
    Space = 6,
    Allocation = 7,
    TaskMonitor = 8,
    ProcessAnalytic = 9,
    Settings = 10
}
