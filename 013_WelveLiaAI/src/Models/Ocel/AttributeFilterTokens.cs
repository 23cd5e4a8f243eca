/*
 * Converts attribute filter operators, scopes and combinators between enum values and the short
 * text tokens used by tools and the model. OpToken and TryParseOp round-trip: every token OpToken
 * emits is a key in OpByToken, which also accepts synonyms regardless of case. Scope and
 * combinator parsing never fail, because any unrecognised text falls back to Case and And.
 */
namespace WelveLia.AI.Models.Ocel
{
    /// <summary>
    /// Текстовая форма фильтра атрибута для инструментов и модели.
    /// </summary>
    public static class AttributeFilterTokens
    {
        /// <summary>
        /// An undefined enum value falls into the last arm and is written as "eq".
        /// </summary>
        public static string OpToken(AttributeFilterOp op) => op switch
        {
            AttributeFilterOp.Equals => "eq",
            AttributeFilterOp.NotEquals => "neq",
            AttributeFilterOp.In => "in",
            AttributeFilterOp.NotIn => "nin",
            AttributeFilterOp.Contains => "contains",
            AttributeFilterOp.GreaterThan => "gt",
            AttributeFilterOp.GreaterOrEqual => "gte",
            AttributeFilterOp.LessThan => "lt",
            AttributeFilterOp.LessOrEqual => "lte",
            AttributeFilterOp.Between => "between",
            AttributeFilterOp.IsEmpty => "empty",
            AttributeFilterOp.IsNotEmpty => "notEmpty",
            _ => "eq",
        };

        public static bool TryParseOp(string? token, out AttributeFilterOp op)
        {
            // The lookup ignores case and surrounding whitespace, so " NotEquals " and "ne" both
            // yield NotEquals.
            if (token is not null && OpByToken.TryGetValue(token.Trim(), out op))
            {
                return true;
            }

            // For null or unknown tokens, op is still set to Equals, but the false result is what
            // tells callers the token was rejected.
            op = AttributeFilterOp.Equals;
            return false;
        }

        /// <summary>
        /// Only "event", in any case and trimmed, selects Event; null, empty or any other text
        /// yields Case.
        /// </summary>
        public static AttributeFilterScope ParseScope(string? token) =>
            string.Equals(token?.Trim(), "event", StringComparison.OrdinalIgnoreCase)
                ? AttributeFilterScope.Event
                : AttributeFilterScope.Case;

        public static string ScopeToken(AttributeFilterScope scope) =>
            scope == AttributeFilterScope.Event ? "event" : "case";

        /// <summary>
        /// Only "or" selects Or; everything else, including null, yields And.
        /// </summary>
        public static AttributeFilterCombinator ParseCombinator(string? token) =>
            string.Equals(token?.Trim(), "or", StringComparison.OrdinalIgnoreCase)
                ? AttributeFilterCombinator.Or
                : AttributeFilterCombinator.And;

        public static string CombinatorToken(AttributeFilterCombinator combinator) =>
            combinator == AttributeFilterCombinator.Or ? "or" : "and";

        /// <summary>
        /// Built once when the type initialises, from the enum's values in declaration order, and
        /// deduplicated so each token appears once; it depends only on OpToken, not on OpByToken
        /// declared below.
        /// </summary>
        public static IReadOnlyList<string> AllOpTokens { get; } =
            Enum.GetValues<AttributeFilterOp>().Select(OpToken).Distinct().ToList();

        /// <summary>
        /// Синонимы на случай, когда модель назвала оператор своими словами.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, AttributeFilterOp> OpByToken =
            new Dictionary<string, AttributeFilterOp>(StringComparer.OrdinalIgnoreCase)
            {
                ["eq"] = AttributeFilterOp.Equals,
                ["equals"] = AttributeFilterOp.Equals,
                ["neq"] = AttributeFilterOp.NotEquals,
                ["notequals"] = AttributeFilterOp.NotEquals,
                ["ne"] = AttributeFilterOp.NotEquals,
                ["in"] = AttributeFilterOp.In,
                ["nin"] = AttributeFilterOp.NotIn,
                ["notin"] = AttributeFilterOp.NotIn,
                ["contains"] = AttributeFilterOp.Contains,
                ["gt"] = AttributeFilterOp.GreaterThan,
                ["gte"] = AttributeFilterOp.GreaterOrEqual,
                ["lt"] = AttributeFilterOp.LessThan,
                ["lte"] = AttributeFilterOp.LessOrEqual,
                ["between"] = AttributeFilterOp.Between,
                ["empty"] = AttributeFilterOp.IsEmpty,
                ["isempty"] = AttributeFilterOp.IsEmpty,
                ["notempty"] = AttributeFilterOp.IsNotEmpty,
                ["isnotempty"] = AttributeFilterOp.IsNotEmpty,
            };
    }
}
