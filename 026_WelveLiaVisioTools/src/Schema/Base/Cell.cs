/*
 * Holds one ShapeSheet cell read from Visio XML attributes and converts its raw value string on
 * demand into a requested type.
 */
using System.Xml.Serialization;
using WelveLia.VisioTools.Helpers;

namespace WelveLia.VisioTools.Schema.Base;

public class Cell
{
    [XmlAttribute(AttributeName = "N")]
    public string? PropertyName { get; set; }

    [XmlAttribute(AttributeName = "V")]
    public string? PropertyValue { get; set; }

    [XmlAttribute(AttributeName = "U")]
    public string? PropertyUnit { get; set; }

    [XmlAttribute(AttributeName = "F")]
    public string? PropertyFunction { get; set; }

    /// <summary>
    /// Retrieves the value of the cell based on its type.
    /// </summary>
    /// <typeparam name="T">The desired type of the value.</typeparam>
    /// <returns>The value of the cell, converted to the desired type if possible.</returns>
    public T? GetValue<T>()
    {
        // Double values are parsed with the invariant culture, then passed through the converter
        // chosen by the cell's unit; an unparsable value gives 0.
        if (typeof(T) == typeof(double))
        {
            if (double.TryParse(PropertyValue, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                var converter = UnitConverterFactory.GetConverter(PropertyUnit);
                return (T)(object)converter.Convert(value);
            }
            return default;
        }
        else if (typeof(T) == typeof(int))
        {
            return int.TryParse(PropertyValue, System.Globalization.CultureInfo.InvariantCulture, out var value) ? (T)(object)value : default;
        }
        else if (typeof(T) == typeof(bool))
        {
            // A value of "1" counts as true; otherwise "true" or "false" text is parsed, and
            // anything else, including "0", yields false.
            return PropertyValue == "1" ? (T)(object)true : bool.TryParse(PropertyValue, out var value) ? (T)(object)value : default;
        }
        else if (typeof(T) == typeof(string))
        {
            // The raw string is returned unchanged and may be null.
            return (T)(object)PropertyValue!;
        }

        // Any type other than double, int, bool or string throws.
        throw new InvalidCastException($"Cannot convert {PropertyValue} to {typeof(T)}.");
    }
}
