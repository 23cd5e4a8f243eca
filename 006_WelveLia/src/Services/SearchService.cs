/*
 * Searches map hierarchy nodes by title and, for admins, setting titles, and returns the matches
 * with their ancestor paths. GetSearchResults loads every hierarchy row whose map is not deleted
 * into memory through GetAnalyticTreeIdSetAsync. It keeps titles whose lowercased text contains
 * the search string, adds matching settings, walks each match's parent chain in the loaded list to
 * build its path, and sorts the result.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Common.Caching;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels;

namespace WelveLia.Services;

public class SearchService : ISearchService
{
    private readonly PSDatabaseContext _db;
    private readonly ICacheService _cache;
    private readonly ISettingsService _settingsService;

    public SearchService(PSDatabaseContext dbContext, ICacheService cache, ISettingsService settingsService)
    {
        _db = dbContext;
        _cache = cache;
        _settingsService = settingsService;
    }

    private async Task<List<TreeItemIdentiryViewModel>> GetAnalyticTreeIdSetAsync()
    {
        return (await _db.AnalyticHierarchies.AsNoTracking()
                .Where(hierarchy => hierarchy.Map.DeletedOn == null)
                .Select(hierarchy => new
                {
                    hierarchy.MapId,
                    Path = hierarchy.Path.ToString(),
                    hierarchy.Title,
                    hierarchy.Status,
                    hierarchy.Identifier,
                    hierarchy.Level
                })
                .ToListAsync())
            .Select(hierarchy =>
            {
                // Path is a dotted label string. The first label gives SpaceId and the
                // second-to-last gives ParentId, so "a.b.c" yields space a and parent b. A path
                // with a single label leaves ParentId null, which marks a root.
                var pathLabels = hierarchy.Path.Split('.');
                var treeItem = new TreeItemIdentiryViewModel
                {
                    Id = hierarchy.MapId,
                    ParentId = pathLabels.Length > 1 ? pathLabels[^2].FromLTreeLabel() : null,
                    SpaceId = pathLabels.Length > 0 ? pathLabels[0].FromLTreeLabel() : null,
                    Number = hierarchy.Identifier ?? string.Empty,
                    Status = hierarchy.Status,
                    Text = hierarchy.Title,
                    Level = hierarchy.Level,
                    Version = 1
                };

                return treeItem;
            })
            .ToList();
    }

    public async Task<SearchResultViewModel> GetSearchResults(string search, bool isAdmin)
    {
        var treeNodes = await GetAnalyticTreeIdSetAsync();

        var result = new SearchResultViewModel();

        // Roots, meaning nodes with a null ParentId, are tagged Registry and Space, and every
        // other node is tagged Map and Registry. Null titles are skipped before lowercasing.
        var resultData = treeNodes
            .Where(x => x.Text != null && x.Text.ToLower().Contains(search))
            .Select(x => new SearchResultItemViewModel
            {
                Id = x.Id,
                Identity = new { x.Id, x.Version, x.Status },
                Name = x.Text,
                Types = x.ParentId == null
                    ? [SearchResultItemType.Registry, SearchResultItemType.Space]
                    : [SearchResultItemType.Map, SearchResultItemType.Registry]
            })
            .ToList();

        if (isAdmin)
        {
            // Each value under a settings key becomes a separate item that takes the key as its
            // Id, so a key with several matching values yields several items sharing that Id.
            resultData.AddRange((await _settingsService.GetAllSettingsAsync())
                .SelectMany(x => x.Value.Setting.Values.Select(s => (x.Key, Value: s)))
                .Where(x => x.Value.Title.ToLower().Contains(search))
                .Select(x => new SearchResultItemViewModel
                {
                    Id = x.Key,
                    Identity = new { Id = x.Key },
                    Name = x.Value.Title,
                    Path = [],
                    Types =
                    [
                        SearchResultItemType.Settings
                    ]
                }));
        }

        foreach (var node in resultData)
        {
            // An item whose Id matches no loaded node keeps the path it was created with.
            var treeNode = treeNodes.FirstOrDefault(x => node.Id.Equals(x.Id));
            while (treeNode != null)
            {
                var parent = treeNodes.FirstOrDefault(x => x.Id == treeNode.ParentId);
                if (parent == null)
                {
                    break;
                }

                // Inserting at index 0 puts the path in root-first order. Each step does a linear
                // search, so the cost is the node count times the depth.
                node.Path.Insert(0, new SearchResultItemPathViewModel { Identity = parent.Id, Name = parent.Text });
                treeNode = parent;
            }
        }

        // The second OrderBy becomes the primary key. Because LINQ ordering is stable, name order
        // survives among items whose type values have equal sums.
        result.Items = resultData
            .OrderBy(s => s.Name)
            .OrderBy(s => s.Types.Sum(t => (int)t))
            .ToList();
        return result;
    }
}
