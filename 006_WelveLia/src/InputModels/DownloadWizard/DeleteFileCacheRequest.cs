/*
 * Carries only a file name, which starts as null despite its non-nullable type.
 */
namespace WelveLia.InputModels.DownloadWizard
{
    public class DeleteFileCacheRequest
    {
        public string FileName { get; set; } = null!;

    }
}
