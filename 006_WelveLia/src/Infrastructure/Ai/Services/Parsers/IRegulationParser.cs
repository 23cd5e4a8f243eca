using WelveLia.AI.Models;
using WelveLia.Infrastructure.Ai.Models.IR;

namespace WelveLia.Infrastructure.Ai.Services.Parsers;

/// <summary>
/// Детерминистический парсер структурного фрагмента
/// с фиксированной разметкой (таблица Этап/Шаг).
/// Заменяет LLM-извлечение шагов для таких документов.
/// </summary>
public interface IRegulationParser
{
    /// <summary>
    /// уверенно ли парсер распознал структуру фрагмента.
    /// </summary>
    bool CanParse(DocFragment fragment);

    /// <summary>
    /// Parse writes into ir instead of returning a result, and it takes the whole fragment list
    /// while CanParse checks one fragment.
    /// </summary>
    void Parse(
        List<DocFragment> fragments,
        ProcessIR ir);
}
