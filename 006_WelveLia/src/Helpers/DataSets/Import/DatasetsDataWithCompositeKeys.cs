/*
 * Holds pending import changes for a composite-keyed dataset: key maps to delete, and rows to add.
 */
namespace WelveLia.Helpers.DataSets.Import;

public class DatasetsDataWithCompositeKeys
{
    public List<Dictionary<string, string>> KeysToDelete { get; set; } = new();
    public List<Dictionary<string, object>> RowsToAdd { get; set; } = new();
}
