/*
 * Holds work time figures: a flag for whether a work schedule is configured, plus optional
 * DepthMetrics summaries of per-employee productive, unproductive and idle time and of workday
 * start, end and duration.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining
{
    public class WorkdayWorktimeMetrics
    {
        public bool WorkScheduleConfigured { get; set; }
        public DepthMetrics? ProductiveTimePerEmployee { get; set; }
        public DepthMetrics? UnproductiveTimePerEmployee { get; set; }
        public DepthMetrics? IdleTimePerEmployee { get; set; }
        public DepthMetrics? WorkdayStart { get; set; }
        public DepthMetrics? WorkdayEnd { get; set; }
        public DepthMetrics? WorkdayDuration { get; set; }
    }
}
