/*
 * Abstract base for file imports: the file name, cache source configuration name, column matches
 * and whether existing data should be removed.
 */
namespace WelveLia.InputModels.Shared;

public abstract class FileImportRequest
{
    public string CacheSourceConfigName { get; set; }

    public string FileName { get; set; }

    public bool IsNeedRemoveExistData { get; set; }

    public MatchColumn[] MatchingColumns { get; set; }
}
