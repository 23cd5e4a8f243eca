/*
 * Gives only the data source type of an uploaded file.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.InputModels.DownloadWizard
{
    public class UploadFileRequest
    {
        public DataSourceType FileType { get; set; }
    }
}
