/*
 * Carries the settings for importing into one directory: its Guid, a cache source name, column
 * matches, and removal and ordering flags.
 */
namespace WelveLia.InputModels;

public class ImportDirectoryRequest
{
    public Guid DirectoryId { get; set; }

    public string CacheSourceConfigName { get; set; }
    
    public MatchColumn[] MatchingColumns { get; set; }
    
    public bool NeedRemoveExistData { get; set; }

    public bool ShouldSaveOrder { get; init; }
}
