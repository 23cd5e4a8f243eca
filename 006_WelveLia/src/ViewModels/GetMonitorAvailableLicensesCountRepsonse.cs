/*
 * Holds two counts of available recorder licenses, one per recorder kind.
 */
namespace WelveLia.ViewModels
{
    public class GetMonitorAvailableLicensesCountRepsonse
    {
        public int LightRecorderCount { get; set; }
        public int DarkRecorderCount { get; set; }
    }
}
