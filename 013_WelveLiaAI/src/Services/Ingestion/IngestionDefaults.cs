namespace WelveLia.AI.Services.Ingestion;

// Общие значения ингестии.
public static class IngestionDefaults
{
    /// <summary>
    /// Shared constant, so everything that writes or reads it agrees on one spelling.
    /// </summary>
    public const string UnknownSource = "unknown";
}
