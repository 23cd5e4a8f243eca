/*
 * Extends the shared file import request with the target dataset id and its data source type.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.InputModels.Shared;

namespace WelveLia.InputModels.Datasets;

public class DatasetPreviewImportRequest : FileImportRequest
{
    public Guid DatasetId { get; set; }

    public DataSourceType DatasourceTypeId { get; set; }
}
