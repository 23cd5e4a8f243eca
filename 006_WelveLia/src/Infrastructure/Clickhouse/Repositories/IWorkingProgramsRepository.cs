using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Infrastructure.Clickhouse.Repositories;

public interface IWorkingProgramsRepository
{
    /// <summary>
    /// These two are paged; the export and classification methods below load every program in one
    /// call, so their size grows with the data.
    /// </summary>
    Task<IEnumerable<string>> GetUniqueProcessNamesFromEvents(int page, int pageSize);

    Task<IEnumerable<string>> SearchProcessNamesFromActivityEventsAsync(string key, int page, int pageSize);

    /// <summary>
    /// Получает список программ за раз со всеми нужными данными (для экспорта)
    /// </summary>
    Task<IReadOnlyList<ProgramFromEvents>> GetProcessNamesForExport(bool includeUrls);

    /// <summary>
    /// Получает список программ за раз со всеми нужными данными для классификации
    /// </summary>
    Task<IReadOnlyList<ProgramFromEvents>> GetProcessNamesForClassification();
}
