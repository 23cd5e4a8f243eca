/*
 * A record that groups the interventions making up one what-if scenario.
 */
namespace WelveLia.Mining.Models.WhatIf;

public sealed record WhatIfScenario(IReadOnlyList<WhatIfIntervention> Interventions);
