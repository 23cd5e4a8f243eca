using System.ComponentModel;
using System.Reflection;

namespace WelveLia.Helpers;

public static class NamingHelper
{
    /// <summary>The member whose [Description] is <paramref name="description"/>; default when none is.</summary>
    public static TEnum GetEnumByDescription<TEnum>(string description) where TEnum : struct, Enum
    {
        foreach (var field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
            if (field.GetCustomAttribute<DescriptionAttribute>()?.Description == description)
                return (TEnum)field.GetValue(null)!;
        return default;
    }

    /// <summary>The member's [Description], or its name when it has none.</summary>
    public static string GetEnumDescriptionOrName(this Enum value) =>
        value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
}
