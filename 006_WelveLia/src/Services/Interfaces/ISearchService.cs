/*
 * Returns search results for a text query; isAdmin marks admin callers.
 */
using WelveLia.ViewModels;

namespace WelveLia.Services.Interfaces;

public interface ISearchService
{
    Task<SearchResultViewModel> GetSearchResults(string search, bool isAdmin);
}
