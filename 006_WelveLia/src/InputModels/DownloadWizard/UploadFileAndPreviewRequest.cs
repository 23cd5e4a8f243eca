/*
 * Describes an uploaded file by its optional name and its data source type, with an optional
 * preview count.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.InputModels.DownloadWizard
{
    public class UploadFileAndPreviewRequest
    {
        public string? FileName { get; set; }

        public DataSourceType FileType { get; set; }

        public int? PreviewCount { get; set; }
    }
}
