namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Хранилище OCEL недоступно в базе.
/// </summary>
public sealed class OcelStoreUnavailableException : Exception
{
    /// <summary>
    /// The inner exception is optional; passing null leaves InnerException null.
    /// </summary>
    public OcelStoreUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
