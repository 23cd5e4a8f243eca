/*
 * Holds the ActivitySource for process-modeling registry reads and the span and tag names used on
 * it, so the code that emits spans and the tracing setup share one source name. Spans started on
 * Source are collected only when tracing is enabled, because the telemetry startup subscribes to
 * SourceName.
 */
using System.Diagnostics;

namespace WelveLia.Infrastructure.Telemetry;

internal static class ProcessModelingDiagnostics
{
    internal const string SourceName = "WelveLia.ProcessModeling";

    internal static readonly ActivitySource Source = new(SourceName);

    internal static class SpanNames
    {
        internal const string RegistryRead = "registry.read";
    }

    internal static class TagNames
    {
        internal const string RegistryIncludeTasks = "registry.include_tasks";
        internal const string RegistryLevel = "registry.level";
        internal const string RegistryMaps = "registry.maps";
        internal const string RegistryPropertyNodes = "registry.property_nodes";
        internal const string RegistryRows = "registry.rows";
        internal const string RegistryTemplates = "registry.templates";
        internal const string RegistryTreeType = "registry.tree_type";
    }
}
