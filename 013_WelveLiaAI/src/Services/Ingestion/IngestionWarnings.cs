/*
 * Holds the user-facing warning for a file whose content was already ingested.
 */
namespace WelveLia.AI.Services.Ingestion;

// Тексты предупреждений ингестии.
public static class IngestionWarnings
{
    public const string AlreadyIngested =
        "Файл с таким содержимым уже был загружен ранее — повторная загрузка пропущена, события не дублированы.";
}
