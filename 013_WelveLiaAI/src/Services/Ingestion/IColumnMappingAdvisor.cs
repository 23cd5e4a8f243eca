using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Intelligence.Maf;

namespace WelveLia.AI.Services.Ingestion;

// Предлагает маппинг колонок журнала событий по заголовкам и образцам значений.
public interface IColumnMappingAdvisor
{
    /// <summary>
    /// The result is advice, not a ColumnMapping the parser accepts directly.
    /// </summary>
    Task<ColumnMappingAdvice> SuggestAsync(
        ColumnMappingAdviceRequest request,
        CancellationToken cancellationToken);
}
