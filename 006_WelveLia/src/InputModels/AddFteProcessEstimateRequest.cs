/*
 * Input for an FTE estimate of a process, tied to one project. It gathers the process's inputs,
 * systems, step and decision counts, transaction volumes, durations, staffing and automation
 * levels, along with optional SLA and new-process flags. As an IResourceRequest it exposes its
 * ProjectId as the resource id.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.InputModels;

public class AddFteProcessEstimateRequest : IResourceRequest
{
    public Guid ProjectId { get; set; }
    public bool Input { get; set; }
    public bool InputAgreed { get; set; }
    public int InputGrade { get; set; }
    public List<FTEProcessSystemRequest> Systems { get; set; }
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
    /// These three fields are nullable, unlike the rest, so a request can leave them unset.
    /// </summary>
    public bool? IsSla { get; set; }
    public int? SlaTerm { get; set; }
    public bool? IsNotNewProcess { get; set; }
    public int AutomationComplexity { get; set; }
    public double Fte { get; set; }
    public int CoefficientAutomation { get; set; }
    public int ExpertAssessmentAutomation { get; set; }
    
    /// <summary>
    /// The resource id is the project's Guid in its default string form, so checks through
    /// IResourceRequest apply to the project, not the estimate.
    /// </summary>
    public string GetResourceId()
    {
        return ProjectId.ToString();
    }
}

/// <summary>
/// One system the process works with, sent as an item of Systems.
/// </summary>
public class FTEProcessSystemRequest
{
	public string Name { get; set; }
	public bool ReadyScripts { get; set; }
	public string TypeInteraction { get; set; }
	public bool TestData { get; set; }
	public double SystemGrade { get; set; }
}
