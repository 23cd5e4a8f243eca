/*
 * Holds the preprocessed event table as parallel columns, one entry per event at the same index in
 * every array and StringColumn. It can only be built inside the engine and exposes read-only
 * properties. The constructor stores what it receives without checking that the lengths agree, so
 * callers must pass columns of equal length.
 */
using WelveLia.TaskMining.Engine.Events;

namespace WelveLia.TaskMining.Engine.Preprocessing;

public sealed class PreprocessedEvents
{
    internal PreprocessedEvents(
        long[] traceIds,
        int[] eventIndexes,
        StringColumn eventHash,
        StringColumn eventText,
        DateTime[] timestamps,
        StringColumn processName,
        StringColumn target,
        StringColumn signature,
        StringColumn placeCaption,
        bool[] signatureIsLabel,
        StringColumn controlRole,
        StringColumn captionKey,
        StringColumn captionShown,
        StringColumn genericKey,
        StringColumn valueKey)
    {
        TraceIds = traceIds;
        EventIndexes = eventIndexes;
        EventHash = eventHash;
        EventText = eventText;
        Timestamps = timestamps;
        ProcessName = processName;
        Target = target;
        Signature = signature;
        PlaceCaption = placeCaption;
        SignatureIsLabel = signatureIsLabel;
        ControlRole = controlRole;
        CaptionKey = captionKey;
        CaptionShown = captionShown;
        GenericKey = genericKey;
        ValueKey = valueKey;
    }

    /// <summary>
    /// The row count is taken from TraceIds alone.
    /// </summary>
    public int Count => TraceIds.Length;

    public long[] TraceIds { get; }

    public int[] EventIndexes { get; }

    public StringColumn EventHash { get; }

    public StringColumn EventText { get; }

    public DateTime[] Timestamps { get; }

    public StringColumn ProcessName { get; }

    public StringColumn Target { get; }

    public StringColumn Signature { get; }

    public StringColumn PlaceCaption { get; }

    public bool[] SignatureIsLabel { get; }

    public StringColumn ControlRole { get; }

    public StringColumn CaptionKey { get; }

    public StringColumn CaptionShown { get; }

    public StringColumn GenericKey { get; }

    public StringColumn ValueKey { get; }
}
