using System.Globalization;

namespace WelveLia.Helpers;

/// <summary>Turns a resource id kept as text (access rules, shares) back into its key type.</summary>
public static class Parser
{
    public static T ConvertResourceId<T>(string id) => typeof(T) == typeof(Guid)
        ? (T)(object)Guid.Parse(id)
        : (T)Convert.ChangeType(id, typeof(T), CultureInfo.InvariantCulture);
}
