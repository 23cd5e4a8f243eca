/*
 * Parses a slash-separated element path such as /Type[@Prop='v']/Type[...] into parts, each
 * holding a type name and a property dictionary. The constructor builds the full list, then keeps
 * only the prefix that ends at the last step whose type is not Text, Edit or Image. All lookups
 * run on that trimmed list, searching from the innermost step outward and returning the first hit
 * or null. The instance is filled once in the constructor and not changed afterwards.
 */
using System.Text.RegularExpressions;

namespace WelveLia.Common.Helpers
{
    public class XPathPart
    {
        // тип элемента /Checkbox[@Name='Проведение встречи ✅']/Group[@LocalizedControlType='группа']/Text[@Name='Проведение встречи']
        public string Type { get; set; }

        // Свойства, например, ClassName, Name
        public Dictionary<string, string> Properties { get; set; }
    }

    public partial class XPathExpression
    {
        private readonly IList<XPathPart> _xPathPartsSource = new List<XPathPart>();

        private IList<XPathPart> _xPathPartsNormalize = new List<XPathPart>();

        public XPathExpression(string xPath)
        {
            var regExStep = StepRegex();

            var regExType = TypeRegex();
            var regExProperties = PropertyRegex();
            var regExPropertyType = PropertyTypeRegex();
            var regExPropertyValue = PropertyValueRegex();

            // Only steps with a bracketed predicate match StepRegex, so a bare step such as
            // "/Text" never becomes a part.
            for (Match match = regExStep.Match(xPath); match.Success; match = match.NextMatch())
            {
                string elementType = regExType.Match(match.Value).Value;
                // Trims the leading slash and the trailing bracket: "/Checkbox[" becomes
                // "Checkbox".
                elementType = elementType.Substring(1, elementType.Length - 1 - 1);

                var properties = new Dictionary<string, string>();

                var matches = regExProperties.Matches(regExStep.Match(match.Value).Value);

                foreach (Match m in matches)
                {
                    // ATTENTION: обрезаем @
                    string propertyType = regExPropertyType.Match(m.Value).Value.Substring(1);
                    string propertyValue = regExPropertyValue.Match(m.Value).Value;
                    // ATTENTION: обрезаем '
                    propertyValue = propertyValue.Substring(1, propertyValue.Length - 1 - 1);

                    // With TryAdd, a repeated property name in one step keeps its first value.
                    properties.TryAdd(propertyType, propertyValue);
                }

                _xPathPartsSource.Add(new XPathPart { Type = elementType, Properties = properties });
            }

            NormalizeXPath();
        }

        private void NormalizeXPath()
        {
            // В Windows Accessibility Tree только у контейнеров есть Name.
            // Для получения адреса сайта/папки Проводника берем объект последнего контейнера XPath.
            var lastContainer = _xPathPartsSource.LastOrDefault(x => IsContainer(x.Type));
            int indexLastContainer = _xPathPartsSource.IndexOf(lastContainer);
            _xPathPartsNormalize = _xPathPartsSource.Take(indexLastContainer + 1).ToList();
        }

        private bool IsContainer(string type) => type switch
        {
            "Text" => false,
            "Edit" => false,
            "Image" => false,
            _ => true
        };

        public XPathPart FindByType(string type)
        {
            // The field is typed IList, so Reverse binds to the LINQ extension and yields a
            // reversed sequence without touching the list.
            return _xPathPartsNormalize.Reverse().FirstOrDefault(x => x.Type == type);
        }

        public string FindByPropertyName(string propertyName)
        {
            return _xPathPartsNormalize.Reverse().FirstOrDefault(x => x.Properties.ContainsKey(propertyName))?.Properties[propertyName];
        }

        /// <summary>
        /// A ValuePattern_Value match wins even when a LegacyIAccessiblePattern_Value match sits on
        /// a more inner step. The "http" test is case-sensitive.
        /// </summary>
        public string FindUrl()
        {
            string url = null;

            // 1
            var lpartUrl1 = _xPathPartsNormalize.Reverse()
                .FirstOrDefault(x => x.Properties.ContainsKey("ValuePattern_Value")
                    && x.Properties["ValuePattern_Value"].Contains("http"));
            if (lpartUrl1 != null)
            {
                url = lpartUrl1.Properties["ValuePattern_Value"];
            }
            else
            {
                // 2
                var lpartUrl2 = _xPathPartsNormalize.Reverse()
                    .FirstOrDefault(x => x.Properties.ContainsKey("LegacyIAccessiblePattern_Value")
                        && x.Properties["LegacyIAccessiblePattern_Value"].Contains("http"));
                if (lpartUrl2 != null)
                {
                    url = lpartUrl2.Properties["LegacyIAccessiblePattern_Value"];
                }
            }

            return url;
        }

        public string FindExplorerPath()
        {
            string path = null;
            var lpart = _xPathPartsNormalize.Reverse()
                .FirstOrDefault(x => x.Properties.ContainsKey("Name")
                    && x.Properties["Name"].Contains("Address:"));
            if (lpart != null)
            {
                // Returns the whole Name value, including its "Address:" text, without trimming.
                path = lpart.Properties["Name"];
            }

            return path;
        }

        public XPathPart FindByPropertyValue(string propertyValue)
        {
            return _xPathPartsNormalize.Reverse().FirstOrDefault(x => x.Properties.ContainsValue(propertyValue));
        }

        public XPathPart FindByProperty(string name, string value)
        {
            // Compares the value with ordinal equality, so "Ok" does not match "OK".
            return _xPathPartsNormalize.Reverse().FirstOrDefault(x => x.Properties.TryGetValue(name, out var propertyValue) && propertyValue == value);
        }

        public XPathPart GetLastPart()
        {
            // Returns the last container step, or null when the trimmed list is empty.
            return _xPathPartsNormalize.LastOrDefault();
        }

        // (?>[^][]+|(?<o>)\[|(?<-o>]))* - рекурсивная структура для обработки вложенных структур в квадратных скобках
        [GeneratedRegex(@"/\w+\[((?>[^][]+|(?<o>)\[|(?<-o>]))*)]")]
        private static partial Regex StepRegex();

        /// <summary>
        /// Lazy match up to the first "[", so the type ends at the first bracket.
        /// </summary>
        [GeneratedRegex(@"/.+?\[")]
        private static partial Regex TypeRegex();

        [GeneratedRegex(@"@\w+='.+?'")]
        private static partial Regex PropertyRegex();

        [GeneratedRegex(@"@\w+")]
        private static partial Regex PropertyTypeRegex();

        /// <summary>
        /// Lazy quote match: a value containing an apostrophe is cut at it.
        /// </summary>
        [GeneratedRegex(@"'.+?'")]
        private static partial Regex PropertyValueRegex();
    }
}
