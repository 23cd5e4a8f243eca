/*
 * Extracts shape IDs from Visio ShapeSheet formula text. ParseShapeRelationships keeps
 * DEPENDSON(kind, refs) calls whose kind is requested and reads the Sheet.N! references inside
 * them; ParseBoundaryEventHostShapeId reads the first such reference from a whole expression.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WelveLia.VisioTools.VisioConstants.Enums;
using System.Linq;

namespace WelveLia.VisioTools.Helpers
{
    public static partial class ExpressionParser
    {
        /// <summary>
        /// Parses shape's related to/contained shape IDs from ShapeSheet expressions.
        /// </summary>
        /// <param name="expression">ShapeSheet Expression</param>
        /// <param name="relationshipTypes"><see cref="RelationshipType"/>s that you want to get shape IDs of</param>
        /// <returns>Raw ShapeID Collection</returns>
        public static List<long> ParseShapeRelationships(string expression, List<RelationshipType> relationshipTypes)
        {
            if (string.IsNullOrEmpty(expression))
                return [];

            MatchCollection dependsOnFunctionMatches = DependsonFunctionRegex().Matches(expression);

            List<long> allShapeIdsRelatedToShape = [];

            // Parse every dependent shape ids
            foreach (Match match in dependsOnFunctionMatches)
            {
                var successfullyParsedRelatedRelationshipTypeToId = long.TryParse(match.Groups[2].Value, out long relationshipTypeIntegerValue);

                // A call is skipped when its kind overflows long or is not in the requested list.
                if (successfullyParsedRelatedRelationshipTypeToId && relationshipTypes.Contains((RelationshipType)relationshipTypeIntegerValue))
                {
                    // Example: for DEPENDSON(1,Sheet.5!SheetRef(),Sheet.7!SheetRef()), group 3
                    // holds both refs and this yields 5 and 7, in text order.
                    List<long> shapeIdsFromShape = ParseShapeRefs(match.Groups[3].Value);

                    allShapeIdsRelatedToShape.AddRange(shapeIdsFromShape);
                }
            }

            return allShapeIdsRelatedToShape;
        }

        public static long? ParseBoundaryEventHostShapeId(string? expression)
        {
            if (expression == null) 
                return null;

            var shapeIds = ParseShapeRefs(expression);

            // Empty text or text with no Sheet.N! reference yields null; with several references,
            // only the first in text order counts.
            return shapeIds.Count > 0 ? shapeIds.First(): null;
        }

        private static List<long> ParseShapeRefs(string shapeRefs)
        {
            var shapeIdsMatch = ShapeIdRegex().Matches(shapeRefs);

            return [..shapeIdsMatch.Select((m) => long.Parse(m.Groups[1].Value))];
        }

        /// <summary>
        /// The balancing groups let group 3 span nested parentheses and stop at the bracket that
        /// closes DEPENDSON, so inner calls such as SheetRef() stay inside it.
        /// </summary>
        [GeneratedRegex(@"(DEPENDSON\()(\d+),((?>[^()]+|(?<open>\()|(?<-open>\)))+(?(open)(?!)))\)")]
        private static partial Regex DependsonFunctionRegex();
        [GeneratedRegex(@"Sheet\.(\d+)!")]
        private static partial Regex ShapeIdRegex();
    }
}
