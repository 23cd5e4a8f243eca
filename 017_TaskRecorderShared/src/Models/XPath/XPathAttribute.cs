/*
 * One predicate in an XPath step, built from a name, an operator and a value. A position attribute
 * is a special case: it reports the name "PositionID", and it starts disabled. ToString renders
 * the predicate text. Compile stores a computed value, and Build returns it, or the raw value
 * wrapped in braces if Compile has not run.
 */
using System.CodeDom;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Helpers;
using TaskRecorder.Shared.Parsers;

namespace TaskRecorder.Shared.Models.XPath;

public class XPathAttribute
{
    [DataMember]
    private bool _isCSharpExpression;

    [DataMember]
    private string _name;

    [IgnoreDataMember]
    private string _compiledValue;

    public XPathAttribute(string name)
    {
        Name = name;
    }

    [DataMember]
    public bool IsEnabled { get; set; } = true;

    [DataMember]
    public bool IsPositionAttribute { get; private set; }

    /// <summary>
    /// A position attribute always reads "PositionID" and stores an empty name, whatever is
    /// assigned to it.
    /// </summary>
    public string Name
    {
        get => IsPositionAttribute ? "PositionID" : _name;
        set
        {
            if (IsPositionAttribute)
                _name = "";
            else _name = value;
        }
    }

    [DataMember]
    public XPathAttributeOperator Operator { get; set; }

    [DataMember]
    public string Value { get; set; }

    /// <summary>
    /// The flag is set after the constructor runs, so the constructor's empty name is stored as it
    /// is.
    /// </summary>
    internal static XPathAttribute CreatePositionAttribute()
    {
        return new XPathAttribute("")
        {
            IsPositionAttribute = true,
            IsEnabled = false
        };
    }

    /// <summary>
    /// Accepts only letters, digits, underscores and hyphens. The regex is built and compiled once,
    /// on first use.
    /// </summary>
    private static readonly Lazy<Regex> _attribNameRegex = new(() =>
        new Regex(@"^[\p{L}\p{N}_-]+$", RegexOptions.Compiled));

    public override string ToString()
    {
        string name = Name;

        if (string.IsNullOrWhiteSpace(name))
            name = string.Empty;
        else
        {
            name = name.Trim();

            if (_attribNameRegex.Value.IsMatch(name))
                name = "@" + name;
        }

        var @operator = Operator;
        bool invert = false;
        if (@operator == XPathAttributeOperator.NotContains)
        {
            @operator = XPathAttributeOperator.Contains;
            invert = true;
        }

        string value = Value;
        string formattedXPath;
        if (@operator == XPathAttributeOperator.Equal || @operator == XPathAttributeOperator.NotEqual)
        {
            formattedXPath = $"{name} {EnumHelper<XPathAttributeOperator>.GetDisplayValue(@operator)} {value}";
        }
        else
        {
            formattedXPath = $"{EnumHelper<XPathAttributeOperator>.GetDisplayValue(@operator)}({name}, {value})";
        }

        if (invert)
        {
            formattedXPath = "not(" + formattedXPath + ")";
        }

        return formattedXPath;
    }

    /// <summary>
    /// Скомпилирует выражение C#
    /// </summary>
    public void Compile(Func<string, object> compileFunc)
    {
        // Keeps the compile function's result, converted to a string, for Build.
        _compiledValue = Convert.ToString(compileFunc(Value));
    }

    /// <summary>
    /// If Compile has not run, the raw value goes in braces, so "x" gives "{ x }".
    /// </summary>
    public string Build()
    {
        return _compiledValue ?? "{ " + Value + " }";
    }
}
