using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>
/// Úložisko materializovaných projekcií scenárov pre drill-through: projekcia scenára sa uloží
/// pod deterministickým ID (hash plánu) a neskoršie kroky ju načítajú podľa ID.
/// </summary>
public interface IScenarioProjectionStore
{
    /// <summary>Deterministické ID pre plán: kanonikalizovaný plán + kontext. Rovnaký plán vždy rovnaké ID.</summary>
    string ComputeId(Guid contextId, ScenarioPlan plan);

    /// <summary>Uloží projekciu (idempotentne — existujúce ID sa neprepisuje) a vráti jej ID.</summary>
    string Materialize(Guid contextId, ScenarioPlan plan, IReadOnlyList<EventTrace> projectedTraces);

    /// <summary>Načíta materializovanú projekciu; null, ak ID neexistuje.</summary>
    IReadOnlyList<EventTrace>? Get(string scenarioId);
}
