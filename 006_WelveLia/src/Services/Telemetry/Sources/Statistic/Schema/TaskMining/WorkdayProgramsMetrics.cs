/*
 * Holds program figures for telemetry. The non-nullable integers always carry a number, while the
 * nullable members may stay null when a figure is not gathered.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining
{
    public class WorkdayProgramsMetrics
    {
        public int CountProgramsTotal { get; set; }
        public Dictionary<string, int>? ProgramsByCategory { get; set; }
        public double? ProgramsUnclassifiedRatio { get; set; }
        public int? ProgramsCategoryChangedUniqueUsers { get; set; }
        public int? ProgramsCreatedUniqueUsers30d { get; set; }
        public int? ProgramsCreatedUniqueUsersTotal { get; set; }
        public int DepartmentTotal { get; set; }
    }   
}
