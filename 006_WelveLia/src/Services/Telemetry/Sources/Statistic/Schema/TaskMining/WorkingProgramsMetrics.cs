namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining
{
    /// <summary>
    /// Two plain counts. An unset instance reports both as 0, which the TotalProgramsCount comment
    /// reads as an empty base.
    /// </summary>
    public class WorkingProgramsMetrics
    {
        /// <summary>
        /// Общее количество найденных программ в системе.
        /// Если 0 -> Программ нет совсем / База не заполнена.
        /// </summary>
        public int TotalProgramsCount { get; set; }

        /// <summary>
        /// Количество уникальных департаментов
        /// Нужно, чтобы показать "Данные доступны только для департамента X из Y предприятия"
        /// </summary>
        public int TotalDepartmentsCount { get; set; }
    }
}
