/*
 * Adds to the generic Matrix repository a detailed fetch by id and a search with optional text and
 * sorting.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;

namespace WelveLia.Domain.ProcessModeling.Interfaces.Matrix;

/// <summary>
/// The type is written as Entities.Matrix.Matrix because inside this namespace the bare name Matrix
/// resolves to the namespace segment, not the entity.
/// </summary>
public interface IMatrixRepository : IRepository<Entities.Matrix.Matrix> 
{ 
    Task<Entities.Matrix.Matrix> GetByIdWithDetailsAsync(Guid id, CancellationToken cancellationToken);
    
    Task<IReadOnlyList<Entities.Matrix.Matrix>> SearchAsync(
        string? search,
        string sortBy,
        string sortDirection,
        CancellationToken cancellationToken);
}
