/*
 * Callback statuses numbered 1 to 3, then Cancelled at 5. No member has the value 0 or 4.
 */
namespace WelveLia.ViewModels.Intelligence;

public enum IntelligenceCallbackStatus
{
    InProgress = 1,
    Completed = 2,
    Error = 3,
    Cancelled = 5
}
