namespace WelveLia.AI.Analysis;

/// <summary>
/// Marks a data model provider whose recorded data the AI classification can read; the class name
/// is the provider name a recorder's data model carries.
/// </summary>
public interface IAiDataModelProvider;

public static class AiServiceExtension
{
    /// <summary>
    /// Names of the IAiDataModelProvider classes in the loaded assemblies that know this one.
    /// </summary>
    public static IReadOnlySet<string> AnalyzeSupportedDataModelProviders()
    {
        var ai = typeof(IAiDataModelProvider).Assembly;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a == ai || a.GetReferencedAssemblies().Any(n => n.Name == ai.GetName().Name))
            .SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); }
            })
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IAiDataModelProvider).IsAssignableFrom(t))
            .Select(t => t.Name)
            .ToHashSet();
    }
}
