/*
 * Sealed request type with no members of its own; all paging input comes from BasePaginator.
 */
using WelveLia.ViewModels.Paginator;

namespace WelveLia.Models.Matrix;

public sealed class MatrixListRequest : BasePaginator
{
}
