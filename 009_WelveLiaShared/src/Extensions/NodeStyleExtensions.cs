using WelveLia.Shared.Interfaces;

namespace WelveLia.Shared.Extensions;

public static class NodeStyleExtensions
{
    /// <summary>A new style of the same type with the same values, changed by <paramref name="change"/>; the source stays as it was.</summary>
    public static T CopyWith<T>(this T style, Action<T> change) where T : INodeStyle
    {
        var copy = (T)Activator.CreateInstance(style.GetType())!;
        copy.TextColor = style.TextColor;
        copy.FillColor = style.FillColor;
        copy.BorderDashed = style.BorderDashed;
        copy.BorderColor = style.BorderColor;
        copy.FontSize = style.FontSize;
        change(copy);
        return copy;
    }
}
