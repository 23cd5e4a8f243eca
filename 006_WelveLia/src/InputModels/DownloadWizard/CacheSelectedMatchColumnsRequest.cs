/*
 * Names a cached source configuration and the match columns chosen for it.
 */
namespace WelveLia.InputModels.DownloadWizard
{
    public class CacheSelectedMatchColumnsRequest
    {
        public string CacheSourceConfigName { get; set; }
        public MatchColumn[] MatchColumns { get; set; }
    }
}
