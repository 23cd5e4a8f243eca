/*
 * Collects pending import changes per dataset Guid, split into simple-key and composite-key change
 * sets.
 */
namespace WelveLia.Helpers.DataSets.Import;

public class DataSetCommandsData
{
    public Dictionary<Guid, DatasetsData> DatasetsDataResponse { get; set; } = new();
    public Dictionary<Guid, DatasetsDataWithCompositeKeys> DatasetsDataWithCompositeKeysResponse { get; set; } = new();
}
