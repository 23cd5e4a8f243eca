/*
 * Immutable value for one recorded event, the row unit that EventSnapshot reads and writes and
 * RawEventTable stores.
 */
using System;

namespace WelveLia.TaskMining.Engine.Events;

public sealed record RawEvent(
    long TraceId,
    DateTime EventTime,
    string EventType,
    string ProcessName,
    string WindowTitle,
    string ControlType,
    string ControlContent,
    string XPath);
