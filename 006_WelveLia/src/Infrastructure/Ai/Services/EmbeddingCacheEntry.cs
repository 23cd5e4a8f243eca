using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>Кэш embedding-векторов.</summary>
[GlobalEntity]
public class EmbeddingCacheEntry
{
    /// <summary>
    /// Starts as an empty array, so a new entry never holds a null vector. Dimensions is set
    /// separately, and nothing here keeps it equal to the array length.
    /// </summary>
    public float[] Embeddings { get; set; } = [];
    public int Dimensions { get; set; }
}

/// <summary>Бюджет контекста для выбора стратегии работы.</summary>
public class ContextBudget
{
    /// <summary>Полное окно модели.</summary>
    public int ModelContextWindow { get; set; }

    /// <summary>Сколько токенов доступно для контента (после вычета промпта, схемы, резерва).</summary>
    public int AvailableForContent { get; set; }

    /// <summary>Выбранная стратегия.</summary>
    public ContextStrategy Strategy { get; set; }

    /// <summary>Количество чанков контента (если стратегия Chunked).</summary>
    public int ChunkCount { get; set; } = 1;
}
