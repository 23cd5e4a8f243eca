using System.Xml.XPath;
using CodePlex.XPathParser;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models.XPath;

namespace TaskRecorder.Shared.Builders;

/// <summary>
/// Builds XPathSettings from a location path such as /a[@id='x' and not(contains(@c, 'y'))][2]//b.
/// Each part the parser hands back is an empty XPathSettings used as a key to what it stands for:
/// a list of steps, a list of attribute conditions, an attribute name or a literal. "//" becomes a
/// disabled node, which XPathSettings writes back as "//".
/// </summary>
public class XPathSettingsBuilder : IXPathBuilder<XPathSettings>
{
    private sealed record Literal(string Text, bool IsNumber);

    private readonly Dictionary<XPathSettings, object> _parts = new(ReferenceEqualityComparer.Instance);

    private XPathSettings Wrap(object part)
    {
        var key = new XPathSettings();
        _parts[key] = part;
        return key;
    }

    private T Part<T>(XPathSettings key) =>
        _parts[key] is T part ? part : throw new NotSupportedException("Unsupported XPath expression.");

    private static XPathNode NewNode(string name, bool isEnabled = true) =>
        new() { Name = name, IsEnabled = isEnabled, Attributes = new([XPathAttribute.CreatePositionAttribute()]) };

    public void StartBuild() => _parts.Clear();

    public XPathSettings EndBuild(XPathSettings result) => new() { Nodes = new(Part<List<XPathNode>>(result)) };

    // A value holding an apostrophe is written in double quotes.
    public XPathSettings String(string value) => Wrap(new Literal(value.Contains('\'') ? $"\"{value}\"" : $"'{value}'", false));

    public XPathSettings Number(string value) => Wrap(new Literal(value, true));

    public XPathSettings Operator(XPathOperator op, XPathSettings left, XPathSettings right) => op switch
    {
        XPathOperator.And => Wrap(Part<List<XPathAttribute>>(left).Concat(Part<List<XPathAttribute>>(right)).ToList()),
        XPathOperator.Eq or XPathOperator.Ne => Wrap(new List<XPathAttribute>
        {
            new(Part<string>(left))
            {
                Operator = op == XPathOperator.Eq ? XPathAttributeOperator.Equal : XPathAttributeOperator.NotEqual,
                Value = Part<Literal>(right).Text
            }
        }),
        _ => throw new NotSupportedException($"Unsupported XPath operator {op}.")
    };

    public XPathSettings Axis(XPathAxis xpathAxis, XPathNodeType nodeType, string prefix, string name) => xpathAxis switch
    {
        XPathAxis.Root => Wrap(new List<XPathNode>()),
        XPathAxis.Attribute => Wrap(name),
        XPathAxis.Child when nodeType == XPathNodeType.Text => Wrap("text()"),
        XPathAxis.Child => Wrap(new List<XPathNode> { NewNode(string.IsNullOrEmpty(prefix) ? name ?? "*" : $"{prefix}:{name}") }),
        XPathAxis.DescendantOrSelf => Wrap(new List<XPathNode> { NewNode("node()", false) }),
        _ => throw new NotSupportedException($"Unsupported XPath axis {xpathAxis}.")
    };

    public XPathSettings JoinStep(XPathSettings left, XPathSettings right) =>
        Wrap(Part<List<XPathNode>>(left).Concat(Part<List<XPathNode>>(right)).ToList());

    /// <summary>
    /// A number predicate sets the step's position; any other adds its conditions to the step.
    /// </summary>
    public XPathSettings Predicate(XPathSettings node, XPathSettings condition, bool reverseStep)
    {
        var step = Part<List<XPathNode>>(node)[^1];
        if (_parts[condition] is Literal { IsNumber: true } position)
        {
            step.PositionAttribute.IsEnabled = true;
            step.PositionAttribute.Value = position.Text;
        }
        else
            step.Attributes = new(step.Attributes.Concat(Part<List<XPathAttribute>>(condition)).ToList());
        return node;
    }

    public XPathSettings Variable(string prefix, string name) =>
        throw new NotSupportedException("XPath variables are not supported.");

    /// <summary>
    /// contains(name, value) is a condition; not(...) turns its single condition around.
    /// </summary>
    public XPathSettings Function(string prefix, string name, IList<XPathSettings> args)
    {
        switch (name)
        {
            case "contains" when args.Count == 2:
                return Wrap(new List<XPathAttribute>
                {
                    new(Part<string>(args[0])) { Operator = XPathAttributeOperator.Contains, Value = Part<Literal>(args[1]).Text }
                });
            case "not" when args.Count == 1:
                var attribute = Part<List<XPathAttribute>>(args[0]).Single();
                attribute.Operator = attribute.Operator switch
                {
                    XPathAttributeOperator.Equal => XPathAttributeOperator.NotEqual,
                    XPathAttributeOperator.NotEqual => XPathAttributeOperator.Equal,
                    XPathAttributeOperator.Contains => XPathAttributeOperator.NotContains,
                    _ => XPathAttributeOperator.Contains
                };
                return args[0];
            default:
                throw new NotSupportedException($"Unsupported XPath function {name}.");
        }
    }
}
