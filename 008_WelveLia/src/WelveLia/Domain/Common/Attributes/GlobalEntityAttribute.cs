/*
 * A marker attribute for classes that carries no data.
 */
namespace WelveLia.Domain.Common.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class GlobalEntityAttribute : Attribute
{
    public GlobalEntityAttribute()
    {
    }
}
