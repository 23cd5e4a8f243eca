/*
 * Declares matrix create, update and delete, plus grid building. Both writes take a
 * MatrixWriteDto. GetAllAsync returns domain entities, using optional search and sort strings and
 * no user. GetByIdAsync and BuildGridAsync take a UserDto and return nullable DTOs, so callers
 * must handle null.
 */
using WelveLia.Application.DTOs.Matrix;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.Matrix;

public interface IMatrixService
{
    /// <summary>
    /// Fully qualified because inside this namespace the simple name Matrix would resolve to the
    /// enclosing Interfaces.Matrix namespace.
    /// </summary>
    Task<WelveLia.Domain.ProcessModeling.Entities.Matrix.Matrix> CreateAsync(
        MatrixWriteDto dto,
        CancellationToken cancellationToken);

    Task UpdateAsync(
        Guid id,
        MatrixWriteDto dto,
        CancellationToken cancellationToken);

    Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<WelveLia.Domain.ProcessModeling.Entities.Matrix.Matrix>> GetAllAsync(
        string? search,
        string? sortBy,
        string? sortDirection,
        CancellationToken cancellationToken);

    Task<MatrixDto?> GetByIdAsync(
        Guid id,
        UserDto user,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a mapId in addition to the matrix id, as IMatrixResolutionService.ResolveAsync does.
    /// </summary>
    Task<MatrixGridDto?> BuildGridAsync(
        Guid id,
        Guid mapId,
        UserDto user,
        CancellationToken cancellationToken);
}
