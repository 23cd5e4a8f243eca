/*
 * Helpers for records whose Groups property is a comma-separated list of integer group ids. An
 * empty or null Groups value means the record has no restriction. Each helper splits the Groups
 * string, and every helper except CalculateGroupIntersection parses the parts with int.Parse. That
 * parse throws on a part that is not an integer, such as the empty part in "1,,2".
 */
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Models;

public static class GroupedModelExtension
{
    /// <summary>
    /// Checks that every dependent record with groups shares at least one id with selectedGroups.
    /// For selected {1,2}, a dependent with "2,5" passes and one with "3,4" returns false.
    /// </summary>
    public static bool Validate(this IGroupedModel groupedModel, PSDatabaseContext dbContext, IEnumerable<int> selectedGroups)
    {
        // An empty or null selection needs no check.
        if (selectedGroups == null || selectedGroups.Count() == 0) return true;
        var groupedModelType = groupedModel.GetType();
        // The stored entity is looked up by runtime type and Id. If it is not found, the result is
        // true.
        var model = dbContext.Find(groupedModelType, groupedModel.Id);
        if (model != null)
        {
            foreach (var dependantItem in groupedModel.DependantItemNames)
            {
                // Each name in DependantItemNames must be a collection navigation on the runtime
                // type, and that collection must be castable to IEnumerable<IGroupedModel>.
                dbContext.Entry(model).Collection(dependantItem).Load();
                var dependantItems = (IEnumerable<IGroupedModel>)groupedModelType.GetProperty(dependantItem).GetValue(model);
                if (dependantItems != null)
                {
                    var groups = dependantItems
                        .Select(s => s.Groups)
                        .Where(w => !string.IsNullOrEmpty(w));
                    var groupIds = groups
                        .Select(
                            s => s.Split(",").Select(t => int.Parse(t)).ToArray())
                        .ToArray();

                    if (groupIds.Any(a => a.Length > 0 && a.Intersect(selectedGroups).Count() == 0))
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Maps parsed group ids to display names, keeping their order. Ids missing from the dictionary
    /// are silently skipped, so "1,7" with {1:"A"} gives ["A"].
    /// </summary>
    public static string[] GetGroupNames(this IGroupedModel groupedModel, Dictionary<int, string> groupsDictionary)
    {
        if (string.IsNullOrEmpty(groupedModel.Groups) || groupsDictionary == null)
            return new string[0];

        return groupedModel.Groups
            .Split(",", StringSplitOptions.None)
            .Select(s => int.Parse(s))
            .Where(w => groupsDictionary.ContainsKey(w))
            .Select(s => groupsDictionary[s])
            .ToArray();
    }

    /// <summary>
    /// Intersects the raw string parts of every non-empty Groups value. For "1,2,3", "2,3" and
    /// "3,4" the result is "3". With no groups at all it returns null, and with disjoint groups it
    /// returns an empty string.
    /// </summary>
    public static string? CalculateGroupIntersection(this IEnumerable<IGroupedModel> linkedGroupedData)
    {
        string? result = null;
        var dataWithGroups = linkedGroupedData.Where(w => w != null && !string.IsNullOrEmpty(w.Groups));
        if (dataWithGroups != null && dataWithGroups.Count() > 0)
        {
            var groups = dataWithGroups
                .Select(s => s.Groups
                .Split(",", StringSplitOptions.None)
                .AsEnumerable())
                .AsEnumerable();

            // The first item's parts seed the set and each later item narrows it. Parts are
            // compared as strings, so " 3" and "3" differ.
            var hashSet = groups
                .Skip(1)
                .Aggregate(
                    new HashSet<string>(groups.First()),
                    (h, e) =>
                    {
                        h.IntersectWith(e);
                        return h;
                    });

            // The order of ids comes from the HashSet and is not guaranteed.
            result = string.Join(",", hashSet);
        }
        return result;
    }

    /// <summary>
    /// A record without groups is visible to everyone. Otherwise the user needs at least one
    /// matching id, so an empty userGroups gives false.
    /// </summary>
    public static bool IsRecordAvailable(this IGroupedModel groupedModel, IEnumerable<int> userGroups)
    {
        if (string.IsNullOrEmpty(groupedModel.Groups)) return true;

        var recordGroups = groupedModel.Groups
            .Split(",", StringSplitOptions.None)
            .Select(s => int.Parse(s))
            .ToArray();

        return userGroups.Any(a => recordGroups.Contains(a));
    }
}
