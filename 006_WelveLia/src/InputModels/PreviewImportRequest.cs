/*
 * Options for previewing an import: the target directory id as text, a row removal flag, column
 * matches and a cache source name.
 */
namespace WelveLia.InputModels;

public class PreviewImportRequest
{
    public string? DirectoryId { get; set; }

    public bool NeedRemoveExistRows { get; set; }

    public MatchColumn[]? MatchColumns { get; set; }

    public string? CacheSourceConfigName { get; set; }
}
