namespace WelveLia.AI.Services.Discovery.Actions;

/// <summary>
/// Результат выполнения PIG-действия.
/// </summary>
public sealed record ActionResult(bool Success, string Message);
