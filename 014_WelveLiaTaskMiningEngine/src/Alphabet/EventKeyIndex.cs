using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>
/// Looks an <c>eventHash</c> up to its row in the <see cref="PreprocessedEvents"/>.
/// </summary>
public sealed class EventKeyIndex
{
    private readonly PreprocessedEvents _events;
    private readonly Dictionary<string, int> _rowByHash;

    private EventKeyIndex(PreprocessedEvents events, Dictionary<string, int> rowByHash)
    {
        _events = events;
        _rowByHash = rowByHash;
    }

    /// <summary>The index over every signature of <paramref name="events"/>.</summary>
    public static EventKeyIndex Build(PreprocessedEvents events, CancellationToken cancellationToken)
    {
        var rowByHash = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var row = 0; row < events.Count; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            // TryAdd keeps the first row for a repeated hash, so later rows with that hash can
            // never be looked up.
            rowByHash.TryAdd(events.EventHash[row], row);
        }

        // This check still runs when events is empty and the loop never checks.
        cancellationToken.ThrowIfCancellationRequested();
        return new EventKeyIndex(events, rowByHash);
    }

    /// <summary>The row of a signature, <c>-1</c> when it has none on record.</summary>
    public int RowOf(string eventHash) => _rowByHash.GetValueOrDefault(eventHash, -1);

    /// <summary>The signature's process name, empty when it has no row.</summary>
    public string ProcessName(string eventHash) => Value(_events.ProcessName, eventHash);

    /// <summary>The signature's text, empty when it has no row.</summary>
    public string Signature(string eventHash) => Value(_events.Signature, eventHash);

    /// <summary>The signature's <c>ControlRole</c>, empty when it has no row.</summary>
    public string ControlRole(string eventHash) => Value(_events.ControlRole, eventHash);

    /// <summary>The key of the control's caption.</summary>
    public string CaptionKey(string eventHash) => Value(_events.CaptionKey, eventHash);

    /// <summary>The caption as shown.</summary>
    public string CaptionShown(string eventHash) => Value(_events.CaptionShown, eventHash);

    /// <summary>The generic control's stable key, empty when it has no row.</summary>
    public string GenericKey(string eventHash) => Value(_events.GenericKey, eventHash);

    /// <summary>The value the generic control carries, empty when it has no row.</summary>
    public string ValueKey(string eventHash) => Value(_events.ValueKey, eventHash);

    /// <summary>The key of where the caption sits in the form.</summary>
    public string PlaceCaption(string eventHash) => Value(_events.PlaceCaption, eventHash);

    /// <summary>Whether the signature's text is the control's own caption.</summary>
    public bool SignatureIsLabel(string eventHash)
        => _rowByHash.TryGetValue(eventHash, out var row) && _events.SignatureIsLabel[row];

    /// <summary>
    /// A missing hash and a stored empty value both come back as "". Use RowOf to tell them apart.
    /// </summary>
    private string Value(StringColumn column, string eventHash)
        => _rowByHash.TryGetValue(eventHash, out var row) ? column[row] : "";
}
