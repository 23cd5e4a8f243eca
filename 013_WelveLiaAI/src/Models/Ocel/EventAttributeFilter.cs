/*
 * Holds one attribute filter and evaluates it against a dictionary of string metadata. IsValid
 * checks that the key and values fit the operator. Matches reads the keyed value and dispatches on
 * Op. The numeric operators parse both sides as invariant-culture decimals through TryNumber.
 */
using System.Globalization;

namespace WelveLia.AI.Models.Ocel
{
    /// <summary>
    /// Фильтр по атрибуту OCEL.
    /// Значения хранятся сырыми строками; числовые операции разбирают их
    /// при каждом сравнении.
    /// </summary>
    public sealed record EventAttributeFilter(
        string Key,
        AttributeFilterOp Op,
        IReadOnlyList<string> Values,
        AttributeFilterScope Scope = AttributeFilterScope.Case)
    {
        /// <summary>
        /// The empty checks accept any values; Between needs two parseable numbers and the ordering
        /// operators need one; the rest need at least one non-empty value.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(Key))
            {
                return false;
            }

            return Op switch
            {
                AttributeFilterOp.IsEmpty or AttributeFilterOp.IsNotEmpty =>
                    true,
                AttributeFilterOp.Between =>
                    Values.Count >= 2 &&
                    TryNumber(Values[0], out _) &&
                    TryNumber(Values[1], out _),
                AttributeFilterOp.GreaterThan
                or AttributeFilterOp.GreaterOrEqual
                or AttributeFilterOp.LessThan
                or AttributeFilterOp.LessOrEqual =>
                    Values is { Count: > 0 } && TryNumber(Values[0], out _),
                _ =>
                    Values is { Count: > 0 } && Values.Any(value => !string.IsNullOrEmpty(value)),
            };
        }

        public bool Matches(IReadOnlyDictionary<string, string?>? metadata)
        {
            // A missing key, a null value and a null dictionary all become the empty string, so
            // IsEmpty, NotEquals and NotIn match objects that lack the attribute.
            var raw = metadata is not null && metadata.TryGetValue(Key, out var value)
                ? value ?? string.Empty
                : string.Empty;

            return Op switch
            {
                AttributeFilterOp.Equals => string.Equals(raw, First, StringComparison.Ordinal),
                AttributeFilterOp.NotEquals => !string.Equals(raw, First, StringComparison.Ordinal),
                AttributeFilterOp.In => Values.Contains(raw, StringComparer.Ordinal),
                AttributeFilterOp.NotIn => !Values.Contains(raw, StringComparer.Ordinal),
                AttributeFilterOp.Contains => raw.Contains(First, StringComparison.OrdinalIgnoreCase),
                AttributeFilterOp.GreaterThan => Compare(raw, First, comparison => comparison > 0),
                AttributeFilterOp.GreaterOrEqual => Compare(raw, First, comparison => comparison >= 0),
                AttributeFilterOp.LessThan => Compare(raw, First, comparison => comparison < 0),
                AttributeFilterOp.LessOrEqual => Compare(raw, First, comparison => comparison <= 0),
                AttributeFilterOp.Between => Between(raw),
                AttributeFilterOp.IsEmpty => string.IsNullOrEmpty(raw),
                AttributeFilterOp.IsNotEmpty => !string.IsNullOrEmpty(raw),
                _ => false,
            };
        }

        private string First => Values.Count > 0 ? Values[0] : string.Empty;

        /// <summary>
        /// The comparison is numeric, not textual: raw "10" against bound "9" gives 10 &gt; 9, so
        /// GreaterThan matches where an ordinal string compare would not. If either side fails to
        /// parse, the result is false for every operator.
        /// </summary>
        private static bool Compare(string raw, string bound, Func<int, bool> accept) =>
            TryNumber(raw, out var left) &&
            TryNumber(bound, out var right) &&
            accept(left.CompareTo(right));

        /// <summary>
        /// Both bounds are inclusive and are taken in stored order: raw "5" with values ["1", "5"]
        /// matches, while ["5", "1"] matches nothing.
        /// </summary>
        private bool Between(string raw)
        {
            if (!TryNumber(raw, out var left) || Values.Count < 2)
            {
                return false;
            }

            return TryNumber(Values[0], out var low)
                && TryNumber(Values[1], out var high)
                && left >= low
                && left <= high;
        }

        /// <summary>
        /// NumberStyles.Any allows whitespace, signs, exponents and thousands separators, so
        /// "1,234.5" parses as 1234.5. A comma is never a decimal separator here, and null yields
        /// false.
        /// </summary>
        internal static bool TryNumber(string? text, out decimal value) =>
            decimal.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
    }
}
