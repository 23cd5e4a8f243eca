/*
 * Contract for what-if scenarios over baseline traces: Run applies one inserted intervention and
 * RunPlan applies a whole plan, both with optional SLA hours and both returning a ScenarioResult.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.AI.Services.Intelligence.Scenario;

public interface IScenarioService
{
    ScenarioResult Run(IReadOnlyList<EventTrace> baselineTraces, WhatIfIntervention insert, double? slaHours, Guid businessProcessId);

    /// <summary>
    /// Vyhodnotí plán scenára nad dátami procesu.
    /// </summary>
    ScenarioResult RunPlan(
        IReadOnlyList<EventTrace> baselineTraces, ScenarioPlan plan, double? slaHours, Guid businessProcessId);
}
