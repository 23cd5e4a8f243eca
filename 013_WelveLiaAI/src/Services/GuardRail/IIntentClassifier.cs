using WelveLia.AI.Models.GuardRail;

namespace WelveLia.AI.Services.GuardRail;

/// <summary>
/// A non-null result is final, so a rule that fires too broadly cannot be corrected by the AI
/// stage.
/// </summary>
public interface IIntentClassifier
{
    /// <summary>Deterministic, AI-free intent detection. Returns null when no rule assertively
    /// identifies an intent — THAT is the only case the AI classification stage may consult;
    /// it never gets to veto a result this returns (it structurally cannot redirect to Executive).</summary>
    IntentResult? TryClassify(string userMessage);
}
