/*
 * Declares cancellable level operations by integer id: counting levels, listing a level's usages,
 * and create, update and delete from a LevelCrudDto, where create returns the new id.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

public interface ILevelService : IScopedService
{
    Task<int> GetCount(CancellationToken cancellationToken = default);
    Task<IReadOnlyCollection<LevelUsageDto>> GetUsages(int id, CancellationToken cancellationToken = default);
    Task<int> Create(LevelCrudDto dto, CancellationToken cancellationToken = default);
    Task Update(int id, LevelCrudDto dto, CancellationToken cancellationToken = default);
    Task Delete(int id, CancellationToken cancellationToken = default);
}
