namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Marks a state type that may be cached.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CacheableAttribute : Attribute;
