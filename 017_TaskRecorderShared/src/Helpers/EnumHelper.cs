using System.ComponentModel.DataAnnotations;
using System.Resources;

namespace TaskRecorder.Shared.Helpers;

public static class EnumHelper<T>
{
    /// <summary>
    /// Case-insensitive. Throws ArgumentException for names not defined in T.
    /// </summary>
    public static T Parse(string value)
    {
        return (T)Enum.Parse(typeof(T), value, true);
    }
    
    public static IList<string> GetNames(Enum value)
    {
        // Lists every public static field of the enum's type, which are its member names.
        return value.GetType().GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Select(fi => fi.Name)
            .ToList();
    }    
    
    //Look up resource value
    private static string LookupResource(Type resourceManagerProvider, string resourceKey)
    {
        // Uses the first static ResourceManager property found on the type to resolve the key.
        foreach (var staticProperty in resourceManagerProvider.GetProperties(
                     System.Reflection.BindingFlags.Static |
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (staticProperty.PropertyType == typeof(ResourceManager))
            {
                var resourceManager = (ResourceManager)staticProperty.GetValue(null, null)!;
                return resourceManager.GetString(resourceKey);
            }
        }
        return resourceKey; // Fallback with the key name
    }
    public static string GetDisplayValue(T value)
    {
        var fieldInfo = value.GetType().GetField(value.ToString());

        var displayAttributes = fieldInfo.GetCustomAttributes(
            typeof(DisplayAttribute), false) as DisplayAttribute[];

        if (displayAttributes == null) return string.Empty;
        // When ResourceType is set, Display.Name is a resource key; otherwise it is the literal
        // text. Without the attribute, the member name is used.
        if  (displayAttributes.Length > 0 && displayAttributes[0].ResourceType != null)
        {
            return LookupResource(displayAttributes[0].ResourceType, displayAttributes[0].Name);
        }
        return (displayAttributes.Length > 0) ? displayAttributes[0].Name : value.ToString();
    }
}
