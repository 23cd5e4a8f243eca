using WelveLia.ViewModels.TaskRecorder;
using System.Text.RegularExpressions;

namespace WelveLia.Common.Helpers;

/// <summary>
/// Pulls the element type and the Name and AutomationId attribute values out of the last step of a
/// UI-automation XPath.
/// </summary>
public static class XPathHelper
{
    public static XPathDetailsViewModel ParseXPath(string xPath)
    {
        try
        {
            // Escaped quotes are unescaped first so that the value regex below sees plain double
            // quotes.
            string[] parts = xPath.Replace("\\\"", "\"").Split('/');

            var matchRegex = new Regex(@"\[([^]]+)\]");
            // For Button[@Name="OK"][@AutomationId="b1"], removing the bracket groups and quotes
            // leaves "Button", and the matches are the two bracket groups.
            string elementType = matchRegex.Replace(parts.Last(), "").Replace("\"", "");
            var matches = matchRegex.Matches(parts.Last()).ToList();
            string name = matches.FirstOrDefault(x => x.Value.StartsWith("[@Name="))?.Value;
            string automationId = matches.FirstOrDefault(x => x.Value.StartsWith("[@AutomationId="))?.Value;

            // A lazy match takes the first double-quoted text, so [@Name="OK"] gives OK.
            var regex = new Regex("\"(.*?)\"", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var result = new XPathDetailsViewModel
            {
                ElementType = elementType
            };
            if (automationId != null)
            {
                // An attribute without double quotes, such as [@Name='OK'], has no match, and
                // indexing [0] throws.
                result.AutomationId = regex.Matches(automationId)[0].Groups[1].Value;
            }
            if (name != null)
            {
                result.ElementName = regex.Matches(name)[0].Groups[1].Value;
            }
            return result;
        }
        catch (Exception)
        {
            // Any exception, including one for a null input, discards all partial results,
            // ElementType included.
            return new XPathDetailsViewModel();
        }
    }
}
