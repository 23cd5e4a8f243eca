/*
 * Gives an optional cached source configuration name, a first-row header flag and an optional
 * source parameter.
 */
namespace WelveLia.InputModels.DownloadWizard
{
    public class ChangeUploadFileRequest
    {
        public string? CacheSourceConfigName { get; set; }
        public bool FirstRowIsNotHeader { get; set; }
        public string? SourceParameter { get; set; }
    }
}
