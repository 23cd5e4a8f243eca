/*
 * Turns XPath strings into recorder data in two ways. One is a full parse into XPathSettings
 * through an external parser and builder. The other is a regex scan that pulls out the application
 * name, the window name and the last named element, and it accepts only the simple
 * "/Element[@Attr='value']" form.
 */
using System.Text.RegularExpressions;
using CodePlex.XPathParser;
using TaskRecorder.Shared.Builders;
using TaskRecorder.Shared.Models.XPath;

namespace TaskRecorder.Shared.Parsers
{
    public static class XPathParser
    {
        /// <summary>
        /// Delegates to the external parser with XPathSettingsBuilder; parse errors are not caught
        /// here.
        /// </summary>
        public static XPathSettings ParseXpathToSettings(string xPath)
        {
            return new CodePlex.XPathParser.XPathParser<XPathSettings>().Parse(xPath, new XPathSettingsBuilder());
        }

        public static XPathInfo ParseXPathInfo(string xPath)
        {
            var info = new XPathInfo();

            // Регулярка для извлечения элементов с атрибутами
            var elementRegex = new Regex(@"/(?<elementName>[a-zA-Z0-9_]+)(?:\[(?<attributes>[^\]]+)\])?");

            // Регулярка для атрибутов (учитывает кавычки)
            var attributeRegex = new Regex(@"@(?<attrName>[a-zA-Z0-9_]+)='(?<attrValue>[^']+)'");

            // Ищем все элементы
            var elementMatches = elementRegex.Matches(xPath);
            string lastElementType = null;
            string lastElementName = null;

            // Each match is a slash plus a name made of letters, digits or underscores, with an
            // optional bracket part that ends at the first "]". Names with other characters are
            // cut short, and only single-quoted, non-empty attribute values are read.
            foreach (Match elementMatch in elementMatches)
            {
                string elementName = elementMatch.Groups["elementName"].Value;
                string attributesPart = elementMatch.Groups["attributes"].Value;
                
                // Обработка application
                if (info.ApplicationName == null && 
                    elementName.Equals("application", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first application element that carries a Name sets ApplicationName;
                    // if that element lacks a Name, a later application element can still fill it.
                    // The window branch works the same way.
                    for (var match = attributeRegex.Match(attributesPart); 
                         match.Success; 
                         match = match.NextMatch())
                    {
                        if (match.Groups["attrName"].Value.Equals("Name", StringComparison.OrdinalIgnoreCase))
                        {
                            info.ApplicationName = match.Groups["attrValue"].Value;
                            break;
                        }
                    }
                }
                // Обработка window
                else if (info.WindowName == null && 
                         elementName.Equals("window", StringComparison.OrdinalIgnoreCase))
                {
                    for (var match = attributeRegex.Match(attributesPart); 
                         match.Success; 
                         match = match.NextMatch())
                    {
                        if (match.Groups["attrName"].Value.Equals("Name", StringComparison.OrdinalIgnoreCase))
                        {
                            info.WindowName = match.Groups["attrValue"].Value;
                            break;
                        }
                    }
                }

                // Сохраняем только последний найденный Name
                for (var match = attributeRegex.Match(attributesPart); 
                     match.Success; 
                     match = match.NextMatch())
                {
                    // Runs for every element, application and window included, so the target ends
                    // up as the last element with a Name attribute. Its type keeps the element's
                    // original case.
                    if (match.Groups["attrName"].Value.Equals("Name", StringComparison.OrdinalIgnoreCase))
                    {
                        lastElementType = elementName;
                        lastElementName = match.Groups["attrValue"].Value;
                        break;
                    }
                }
            }
            
            // Устанавливаем найденные значения
            if (lastElementName != null)
            {
                // With no Name attribute anywhere in the path, both target fields stay null.
                info.TargetElementName = lastElementName;
                info.TargetElementType = lastElementType;
            }

            return info;
        }
    }
}
