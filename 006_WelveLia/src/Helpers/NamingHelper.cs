using System.ComponentModel;
using System.Reflection;

namespace WelveLia.Helpers;

public static class NamingHelper
{
    /// <summary>The member whose [Description] (or name, when it has none) is <paramref name="description"/>; default when none is.</summary>
    public static TEnum GetEnumByDescription<TEnum>(string description) where TEnum : struct, Enum
    {
        foreach (var field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
            if ((field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? field.Name) == description)
                return (TEnum)field.GetValue(null)!;
        return default;
    }

    /// <summary>The member's [Description], or its name when it has none.</summary>
    public static string GetEnumDescriptionOrName<TEnum>(TEnum value) where TEnum : struct, Enum
        => typeof(TEnum).GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

    /// <summary><paramref name="name"/> if no existing name takes it, else "name (n)" with the first free n.</summary>
    public static string GetNameToCopyPreview(string name, IEnumerable<string> existNames)
    {
        var taken = existNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
            return name;
        var n = 1;
        while (taken.Contains($"{name} ({n})"))
            n++;
        return $"{name} ({n})";
    }

    public static string GetEnumDescriptionOrName(this Enum value) =>
        value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
}
