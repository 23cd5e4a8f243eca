/*
 * Stores an FTE assessment of one project's process, keyed to the project by Guid: input and
 * system ratings, step and decision counts, transaction volume and forecast, durations, staffing,
 * SLA answers, automation levels and the resulting Fte.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class FteProcessEstimate
{
    [Key]
    public int Id { get; set; }
    public Guid ProjectId { get; set; }
    public TaskRecorderProject Project { get; set; }
    public bool Input { get; set; }
    public bool InputAgreed { get; set; }
    public int InputGrade { get; set; }
    public List<FTEProcessSystem> Systems { get; set; }
    /// <summary>
    /// Held as strings, unlike the numeric counts in FtePrecalculations.
    /// </summary>
    public string StepsCount { get; set; }
    public string DecisionsCount { get; set; }
    public double EstimateComplexity { get; set; }
    public string Benefit { get; set; }
    public int TransactionsCount { get; set; }
    public string Forecast { get; set; }
    public bool TransactionsIncrease { get; set; }
    public double DurationWithoutSystemTimeout { get; set; }
    public double DurationSystemTimeout { get; set; }
    public int EmployeesCount { get; set; }
    public double AutomationLevel { get; set; }
    public double CasesAutomationLevel { get; set; }
    /// <summary>
    /// Nullable, so an unanswered question stays distinct from false.
    /// </summary>
    public bool? IsSla { get; set; }
    public int? SlaTerm { get; set; }
    public bool? IsNotNewProcess { get; set; }
    public int AutomationComplexity { get; set; }
    public double Fte { get; set; }
    public int CoefficientAutomation { get; set; }
    public int ExpertAssessmentAutomation { get; set; }
}
