namespace WelveLia.AI.Services.Intelligence.Skills;

/// <summary>Where the project as a whole stands, in the priority order the context builder checks.</summary>
public enum JourneyStage
{
    Onboarding,
    DataConnection,
    AttentionNeeded,
    ActiveWork
}
