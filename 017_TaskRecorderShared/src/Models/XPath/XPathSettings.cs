/*
 * Holds an ordered list of XPath steps and joins the enabled ones into one path. TryParse builds
 * settings from a path string with XPathParser. ReconfigureByXPath parses a new path and compares
 * it node by node with the current one, in place. It disables attributes that are missing or
 * changed, and it can update position values.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Text;
using TaskRecorder.Shared.Parsers;
using TaskRecorder.Shared.Properties;

namespace TaskRecorder.Shared.Models.XPath;

public class XPathSettings
{
    [DataMember(Name = "Nodes")]
    public ReadOnlyCollection<XPathNode> Nodes { get; internal set; } = new([]);

    public string XPath
    {
        get
        {
            StringBuilder xpath = new();

            // Starts as true so the first enabled node gets a single "/". Each disabled node makes
            // the next enabled one start with "//". For example, A on, B off, C on gives "/A//C".
            bool previousNodeEnabled = true;

            foreach (var node in Nodes)
            {
                if (node.IsEnabled)
                {
                    if (!previousNodeEnabled)
                        xpath.Append('/');
                    xpath.Append('/').Append(node.XPath);
                }

                previousNodeEnabled = node.IsEnabled;
            }

            return xpath.ToString();
        }
    }

    /// <summary>
    /// Returns null in two cases: blank input, with error left null, and a parser exception, with
    /// error set to the exception message.
    /// </summary>
    public static XPathSettings TryParse(string xpath, out string error)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(xpath))
            return null;

        try
        {
            return XPathParser.ParseXpathToSettings(xpath);
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Requires the parsed path to have the same number of nodes. Nodes are updated one at a time,
    /// so a name mismatch at a later node throws after the earlier nodes have already changed.
    /// </summary>
    public void ReconfigureByXPath(string xPath, bool withPositionUpdate = false)
    {
        var newSettings = TryParse(xPath, out var error);

        // The parse error text is passed as the exception's parameter name. For blank input it is
        // null.
        if (newSettings is null)
            throw new ArgumentNullException(error);

        var otherNodes = newSettings.Nodes;

        if (Nodes.Count == otherNodes.Count)
        {
            for (int i = 0; i < Nodes.Count; i++)
            {
                SetCommonXPathNodeNew(Nodes[i], otherNodes[i], withPositionUpdate);
            }
        }
        else
        {
            throw new ArgumentException("XPathSettings_ReconfigureByXPath_Error");
        }
    }

    /// <summary>
    /// Matches each enabled or position attribute to the new node's attribute with the same Name
    /// and Operator. A missing match disables it, and an equal value keeps it as it is. A changed
    /// value disables it, unless it is a position attribute and withPositionUpdate is set. In that
    /// case it is enabled and takes the new value, so [2] against [3] becomes [3]. Attributes that
    /// are already disabled are never re-enabled.
    /// </summary>
    private void SetCommonXPathNodeNew(XPathNode firstNode, XPathNode secondNode, bool withPositionUpdate = false)
    {
        if (firstNode.Name != secondNode.Name)
            throw new ArgumentException("XPathSettings_ReconfigureByXPath_Error");

        foreach (var attribute in firstNode.Attributes.Where(x => x.IsEnabled || x.IsPositionAttribute))
        {
            var newAttribute = secondNode.Attributes
                .FirstOrDefault(x => x.Name == attribute.Name && x.Operator == attribute.Operator);

            if (newAttribute is null)
            {
                attribute.IsEnabled = false;
                continue;
            }

            if (newAttribute.Value == attribute.Value)
                continue;

            if (newAttribute.IsPositionAttribute && withPositionUpdate)
            {
                attribute.IsEnabled = true;
                attribute.Value = newAttribute.Value;
            }

            else
                attribute.IsEnabled = false;
        }
    }
}
