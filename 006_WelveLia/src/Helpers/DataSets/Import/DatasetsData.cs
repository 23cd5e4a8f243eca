/*
 * Holds one dataset's pending import changes: keys of rows to delete, and rows to add or update.
 */
namespace WelveLia.Helpers.DataSets.Import;

public class DatasetsData
{
    public List<string> KeysToDelete { get; set; } = new();
    public List<Dictionary<string, object>> RowsToAdd { get; set; } = new();
    public List<Dictionary<string, object>> RowsToUpdate { get; set; } = new();
}
