/*
 * Models a tree-expansion request as a list of lists of pairs, each keying node data by Guid; each
 * node holds a value, an expanded flag and a Parent list that Newtonsoft skips when serializing.
 */
using Newtonsoft.Json;

namespace WelveLia.Application.DTOs.DataSets;

public class ExpandTreeToDepthRequest
{
    public List<List<KeyValuePair<Guid, ExpandTreeRequestData>>> Data { get; set; }
}

public class ExpandTreeRequestData
{
    public string? Value { get; set; }
    
    public bool Expanded { get; set; }
    
    [JsonIgnore]
    public List<ExpandTreeRequestData>? Parent { get; set; }
    
    /// <summary>
    /// Returns the Parent entry whose Value equals the argument's, or appends a new copy of its
    /// Value and Expanded; a match keeps its own flag, so repeated calls with one Value return that
    /// same entry.
    /// </summary>
    public ExpandTreeRequestData AddParent(ExpandTreeRequestData value)
    {
        var parent = Parent?.FirstOrDefault(x => x.Value == value.Value);

        if (parent == null)
        {
            parent = new ExpandTreeRequestData
            {
                Value = value.Value,
                Expanded = value.Expanded
            };
            
            Parent ??= [];
            Parent.Add(parent);
        }
        
        return parent;
    }
}
