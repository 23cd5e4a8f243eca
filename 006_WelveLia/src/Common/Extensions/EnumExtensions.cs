using WelveLia.Helpers;

namespace WelveLia.Common.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// Delegates description-to-enum lookup to NamingHelper.
    /// </summary>
    public static TEnum GetByDescription<TEnum>(this string description)
        where TEnum : struct, Enum
    {
        return NamingHelper.GetEnumByDescription<TEnum>(description);
    }
    
    public static TEnum ParseOrDefault<TEnum>(this string value)
        where TEnum : struct, Enum
    {
        // Enum.TryParse accepts a comma-separated list of names for flag enums, and on failure,
        // including null, it returns default(TEnum), the zero value.
        return Enum.TryParse<TEnum>(value, out var result) ? result : default;
    }
    
    public static TEnum ParseOrDefault<TEnum>(ReadOnlySpan<string> values)
        where TEnum : struct, Enum
    {
        if (values.Length <= 0)
        {
            return default;
        }
        
        // For example ["Reader", "Editor"] becomes "Reader,Editor", which parses to both flags
        // combined. An empty span returns default without parsing.
        var value = string.Join(',', values);

        return ParseOrDefault<TEnum>(value);
    }
}
