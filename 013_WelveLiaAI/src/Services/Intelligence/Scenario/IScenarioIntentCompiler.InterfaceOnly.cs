namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>
/// Prirodzená účelová veta sa skompiluje (LLM) do typovaného zámeru scenára pred tým, než prebehne
/// predikcia. LLM vyplní len zámer; motor (<see cref="IScenarioService"/>) sa nemení.
/// </summary>
public interface IScenarioIntentCompiler
{
    /// <summary>
    /// Single-intent form of CompilePlanAsync. The LLM only fills in the intent, and the prediction
    /// itself still runs in the scenario engine.
    /// </summary>
    Task<ScenarioIntentResult> CompileAsync(
        string utterance,
        ScenarioIntentContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Ako <see cref="CompileAsync"/>, ale výsledkom je typovaný plán scenára.
    /// </summary>
    Task<ScenarioPlanIntentResult> CompilePlanAsync(
        string utterance,
        ScenarioIntentContext context,
        CancellationToken cancellationToken);
}
