namespace WelveLia.TaskMining.Engine.Common;

/// <summary>
/// Accumulates weighted counts keyed by an ordinal key while keeping the keys in first-seen order. Summaries list items in
/// first-seen order and break count ties in that same order.
/// </summary>
public sealed class FirstSeenCounter<TKey>
  where TKey : notnull
{
  private readonly Dictionary<TKey, int> positionByKey = [];
  private readonly List<KeyValuePair<TKey, double>> entries = [];

  public IReadOnlyList<KeyValuePair<TKey, double>> InInsertionOrder => entries;

  public void Add(TKey key, double amount = 1)
  {
    if (positionByKey.TryGetValue(key, out var position))
    {
      // KeyValuePair is immutable, so the pair is replaced at its original position and first-seen
      // order is kept.
      entries[position] = new KeyValuePair<TKey, double>(key, entries[position].Value + amount);
    }
    else
    {
      positionByKey.Add(key, entries.Count);
      entries.Add(new KeyValuePair<TKey, double>(key, amount));
    }
  }

  /// <summary>The key with the highest count, earliest-inserted winning a tie.</summary>
  public TKey MostCommon()
  {
    if (entries.Count == 0)
    {
      // An empty counter returns default, which cannot be told apart from a real key with that
      // value.
      return default!;
    }

    var best = entries[0];
    foreach (var entry in entries)
    {
      // A strict comparison keeps the earlier key on a tie. A NaN count never wins.
      if (entry.Value > best.Value)
      {
        best = entry;
      }
    }

    return best.Key;
  }
}
