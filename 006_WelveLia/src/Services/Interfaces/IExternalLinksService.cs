/*
 * Declares async create, read, update, delete and enable toggling of external links; create
 * returns the new Guid.
 */
using WelveLia.Domain.Core.ExternalLinks;
using WelveLia.InputModels.ExternalLinks;
using WelveLia.ViewModels.ExternalLinks;

namespace WelveLia.Services.Interfaces;

public interface IExternalLinksService
{
    Task<Guid> Create(CreateExternalLinkRequest request);
    Task ChangeIsEnabledLink(Guid id);
    Task<ExternalLink> GetById(Guid id);
    /// <summary>
    /// Returns one page of links together with the total row count for the paginator.
    /// </summary>
    Task<(ExternalLink[] Links, int TotalRowsCount)> GetAll(ExternalLinksPaginator paginator);
    Task Update(UpdateExternalLinkRequest request);
    Task Delete(Guid id);
}
