/*
 * Maps event-type strings to DomainEvent subclasses marked with DomainEventTypeAttribute. The
 * first lookup scans the assemblies loaded at that moment once, under a lock and a volatile flag.
 * Assemblies loaded later are found only if passed to RegisterAssembly.
 */
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.ProcessModeling.Events;
using System.Collections.Concurrent;
using System.Reflection;

namespace WelveLia.Application.DTOs.Common.Converters;

public static class DomainEventTypeRegistry
{
    private static readonly ConcurrentDictionary<string, Type> _types = new();
    private static readonly object _initLock = new object();
    private static volatile bool _initialized;

    public static void RegisterLoadedAssemblies()
    {
        if (_initialized)
            return;

        lock (_initLock)
        {
            if (_initialized)
                return;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
                RegisterAssembly(assembly);

            // Set only after every assembly registers, so if a duplicate throws, the flag stays
            // false and the next lookup rescans.
            _initialized = true;
        }
    }

    public static void RegisterAssembly(Assembly assembly)
    {
        Type[] loaded;
        try
        {
            loaded = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Keeps the types that did load; ex.Types has null entries for failures, which OfType
            // drops.
            loaded = ex.Types.OfType<Type>().ToArray();
        }

        var types = loaded.Where(t =>
            t.IsSubclassOf(typeof(DomainEvent)) &&
            t.GetCustomAttribute<DomainEventTypeAttribute>() is not null);

        foreach (var type in types)
        {

            var attribute = type.GetCustomAttribute<DomainEventTypeAttribute>()!;
            // Re-adding the same type under its key passes, so rescans are harmless; a different
            // type under that key throws.
            if (!_types.TryAdd(attribute.EventType,type)
                && _types[attribute.EventType] != type)
                throw new InvalidOperationException(
                    $"Duplicate DomainEventType '{attribute.EventType}' found in types '{_types[attribute.EventType]}' and '{type}'.");

        }
    }

    public static Type? GetEventType(string eventType)
    {
        if (!_initialized)
            RegisterLoadedAssemblies();

        return _types.TryGetValue(eventType, out var type) ? type : null;
    }
}
