/*
 * Holds a loaded event log column by column: trace ids and times in plain arrays, and each text
 * field in its own StringColumn. LoadAsync drains an IEventSource once, appending every field of
 * each event to its column, then builds each builder. Position i in every column therefore
 * describes the same event. Because the constructor is private, LoadAsync is the only way to
 * create a table.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.TaskMining.Engine.Events;

public sealed class RawEventTable
{
    private RawEventTable(
        long[] traceIds,
        DateTime[] eventTimes,
        StringColumn eventType,
        StringColumn processName,
        StringColumn windowTitle,
        StringColumn controlType,
        StringColumn controlContent,
        StringColumn xPath)
    {
        TraceIds = traceIds;
        EventTimes = eventTimes;
        EventType = eventType;
        ProcessName = processName;
        WindowTitle = windowTitle;
        ControlType = controlType;
        ControlContent = controlContent;
        XPath = xPath;
    }

    /// <summary>
    /// Every column gets one entry per event, so the trace id array length is the row count. An
    /// empty source gives zero.
    /// </summary>
    public int Count => TraceIds.Length;
    public long[] TraceIds { get; }
    public DateTime[] EventTimes { get; }
    public StringColumn EventType { get; }
    public StringColumn ProcessName { get; }
    public StringColumn WindowTitle { get; }
    public StringColumn ControlType { get; }
    public StringColumn ControlContent { get; }
    public StringColumn XPath { get; }

    public static async Task<RawEventTable> LoadAsync(
        IEventSource source,
        CancellationToken cancellationToken)
    {
        var traceIds = new List<long>();
        var eventTimes = new List<DateTime>();
        var eventType = new StringColumnBuilder();
        var processName = new StringColumnBuilder();
        var windowTitle = new StringColumnBuilder();
        var controlType = new StringColumnBuilder();
        var controlContent = new StringColumnBuilder();
        var xPath = new StringColumnBuilder();
        // The token goes both to ReadAsync and to WithCancellation. All events are gathered in the
        // lists and builders before any column is built.
        await foreach (var @event in source.ReadAsync(cancellationToken).WithCancellation(cancellationToken))
        {
            traceIds.Add(@event.TraceId);
            eventTimes.Add(@event.EventTime);
            eventType.Add(@event.EventType);
            processName.Add(@event.ProcessName);
            windowTitle.Add(@event.WindowTitle);
            controlType.Add(@event.ControlType);
            controlContent.Add(@event.ControlContent);
            xPath.Add(@event.XPath);
        }
        return new RawEventTable(
            traceIds.ToArray(),
            eventTimes.ToArray(),
            eventType.Build(),
            processName.Build(),
            windowTitle.Build(),
            controlType.Build(),
            controlContent.Build(),
            xPath.Build());
    }
}
