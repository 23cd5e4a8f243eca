/*
 * Declares resolving a matrix against a map id and a TreeType into a MatrixResolutionResult.
 * Unlike the availability and grid members, it takes no user.
 */
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.Matrix;

public interface IMatrixResolutionService
{
    Task<MatrixResolutionResult> ResolveAsync(
        WelveLia.Domain.ProcessModeling.Entities.Matrix.Matrix matrix,
        Guid mapId,
        TreeType treeType,
        CancellationToken cancellationToken);
}
