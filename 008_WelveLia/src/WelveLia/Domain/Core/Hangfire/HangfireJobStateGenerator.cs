namespace WelveLia.Domain.Core.Hangfire;

/// <summary>
/// Maps a Hangfire state name ("Succeeded", "Failed", …) to <see cref="HangfireJobState"/>.
/// </summary>
public static class HangfireJobStateGenerator
{
    public static HangfireJobState GetEnumJobState(string stateName) =>
        Enum.Parse<HangfireJobState>(stateName, true);
}
