/*
 * Describes a search response: the search text, which starts empty, and a list of items, each
 * carrying a name, types, a subtype and a path of identity and name steps.
 */
using System.Collections.Generic;

namespace WelveLia.ViewModels;

public class SearchResultViewModel
{
    public string Search { get; set; } = string.Empty;

    public List<SearchResultItemViewModel> Items { get; set; }
}

public class SearchResultItemViewModel
{
    /// <summary>
    /// Path starts as an empty list, unlike Items and Types, which stay null until assigned.
    /// </summary>
    public List<SearchResultItemPathViewModel> Path { get; set; } = new();

    public object Id { get; set; }

    public object Identity { get; set; }

    public string Name { get; set; }

    public List<SearchResultItemType> Types { get; set; }

    public SearchResultItemSubType SubType { get; set; }
}

public class SearchResultItemPathViewModel
{
    public object Identity { get; set; }

    public string Name { get; set; }
}
