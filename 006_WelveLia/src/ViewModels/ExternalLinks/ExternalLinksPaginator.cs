/*
 * External links page with inherited paging state; list defaults empty.
 */
using WelveLia.ViewModels.Paginator;

namespace WelveLia.ViewModels.ExternalLinks;

public class ExternalLinksPaginator : BasePaginator
{
    public IEnumerable<ExternalLinkViewModel> ExternalLinks { get; set; } = [];
}
