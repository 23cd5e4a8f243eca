/*
 * Adds a cached source configuration name and a mapping flag to the shared pagination fields.
 */
using WelveLia.ViewModels.Paginator;

namespace WelveLia.InputModels.DownloadWizard
{
    public class GetPagedFileDataRequest : BasePaginator
    {
        public string CacheSourceConfigName { get; set; } = null!;
        public bool WithMapping { get; set; }
    }
}
