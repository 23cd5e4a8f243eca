/*
 * Names an uploaded file and maps dataset ids, as string keys, to a flag for skipping their
 * import.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.InputModels.Datasets
{
    public class UploadDataSetsDataRequest
    {
        public string FileName { get; set; } = null!;

        public Dictionary<string, bool> DataSetsIdToSkipImport { get; set; } = null!;

        public DataSetType DataSetsType { get; set; }
    }
}
