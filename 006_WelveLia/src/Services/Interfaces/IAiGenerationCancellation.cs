namespace WelveLia.Services.Interfaces;

// координация отмены генерации ответа ассистента: серверный реестр CancellationTokenSource по сессии —
// переживает обрыв связи клиента, отменяется только явным Cancel.
// Begin() выдаёт поколение и, если для сессии уже идёт генерация, отменяет её — «последняя выигрывает».
public interface IAiGenerationCancellation
{
    /// <summary>
    /// Dispose the returned scope when the generation ends.
    /// </summary>
    IAiGenerationScope Begin(Guid sessionId, CancellationToken linkedToken);
    bool Cancel(Guid sessionId);
}

/// <summary>
/// Check IsSuperseded before saving results, so that a replaced generation does not overwrite the
/// newer one.
/// </summary>
public interface IAiGenerationScope : IDisposable
{
    CancellationToken Token { get; }

    // true, если позже была начата другая генерация этой сессии
    bool IsSuperseded { get; }
}
