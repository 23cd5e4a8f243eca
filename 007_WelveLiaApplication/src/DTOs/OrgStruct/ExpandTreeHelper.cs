/*
 * The constructor merges the nested key/entry lists of a tree-expansion request into one map from
 * Guid key to distinct entries. Each list keeps its entries in first-seen order.
 */
using WelveLia.Application.DTOs.DataSets;

namespace WelveLia.Application.DTOs.OrgStruct;

public class ExpandTreeHelper
{
    public ExpandTreeHelper(ExpandTreeToDepthRequest request)
    {
        CollectKeys(request.Data);
    }

    public Dictionary<Guid, List<ExpandTreeRequestData>> Keys { get; } = [];

    private void CollectKeys(List<List<KeyValuePair<Guid, ExpandTreeRequestData>>> data)
    {
        foreach (List<KeyValuePair<Guid, ExpandTreeRequestData>> products in data)
        {
            for (int j = 0; j < products.Count; j++)
            {
                KeyValuePair<Guid, ExpandTreeRequestData> product = products[j];

                if (Keys.TryGetValue(product.Key, out List<ExpandTreeRequestData>? value))
                {
                    // Entries under the same key are matched by Value. A repeat is not added
                    // again, and the kept entry stays expanded if any occurrence was expanded. For
                    // example, two entries with Value X, one with Expanded false and one with
                    // Expanded true, leave a single X with Expanded true.
                    ExpandTreeRequestData? existing = value.FirstOrDefault(v => v.Value == product.Value.Value);

                    if (existing == null)
                    {
                        value.Add(product.Value);
                    }
                    else
                    {
                        existing.Expanded = existing.Expanded || product.Value.Expanded;
                    }
                }
                else
                {
                    Keys.Add(product.Key, [product.Value]);
                }
            }
        }
    }
}
