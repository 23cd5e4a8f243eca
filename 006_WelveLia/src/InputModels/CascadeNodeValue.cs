/*
 * Immutable node record with an Id and title plus optional dotted number, parent number and parent
 * title, and two static comparers for ordering. The single-value comparer picks a number for each
 * side and hands copies of both values to IDottedNumbers.Comparer. The sequence comparer orders
 * collections of these values by size and compares contents only when both hold exactly one value,
 * through the single-value comparer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelveLia.Shared.Interfaces;
using WelveLia.Shared.Models;
using System.Text.Json.Serialization;

namespace WelveLia.InputModels
{
    [DebuggerDisplay("{Id}, {Title}")]
    public record CascadeNodeValue(Guid Id, string Title,
                               string Number = null,
                               string ParentNumber = null,
                               string ParentTitle = null
                               ) : IdTitleDto<Guid>(Id, Title), IDottedNumbers
    {
        /// <summary>
        /// With System.Text.Json these optional strings are left out of output when null, keeping
        /// payloads for unnumbered nodes short.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Number { get; init; } = Number;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ParentNumber { get; init; } = ParentNumber;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ParentTitle { get; init; } = ParentTitle;

        public static IComparer<IReadOnlyCollection<CascadeNodeValue>> SequenceComparer { get; } =
            new CascadeNodeSequenceComparer();

        public static IComparer<CascadeNodeValue> Comparer { get; } =
            new CascadeNodeValueComparer();

        /// <summary>
        /// Only collection size and single-element contents decide order; two collections of equal
        /// size above one always compare as equal.
        /// </summary>
        private sealed class CascadeNodeSequenceComparer : IComparer<IReadOnlyCollection<CascadeNodeValue>>
        {
            public int Compare(IReadOnlyCollection<CascadeNodeValue> x, IReadOnlyCollection<CascadeNodeValue> y)
            {
                if (ReferenceEquals(x, y)) return 0;
                // A null collection sorts before any non-null one.
                if (y is null) return 1;
                if (x is null) return -1;

                // Larger collections sort first: x with 3 items and y with 1 gives 1.CompareTo(3)
                // = -1, so x comes before y.
                if (x.Count != y.Count) return y.Count.CompareTo(x.Count);

                if (x.Count == 1 && y.Count == 1)
                {
                    var xFirst = x.First();
                    var yFirst = y.First();

                    return Comparer.Compare(xFirst, yFirst);
                }

                return 0;
            }
        }

        private sealed class CascadeNodeValueComparer : IComparer<CascadeNodeValue>
        {
            public int Compare(CascadeNodeValue x, CascadeNodeValue y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (y is null) return 1;
                if (x is null) return -1;

                var numberX = x.Number;
                // A missing or empty Number falls back to ParentNumber, then to an empty string,
                // so unnumbered nodes sort by their parent's position.
                if (String.IsNullOrEmpty(numberX)) numberX = x.ParentNumber ?? String.Empty;

                var numberY = y.Number;
                if (String.IsNullOrEmpty(numberY)) numberY = y.ParentNumber ?? String.Empty;

                // The with expressions build copies, so the fallback number never changes the
                // compared values themselves.
                var x1 = x with
                {
                    Number = numberX
                };
                
                var y1 = y with
                {
                    Number = numberY
                };

                return IDottedNumbers.Comparer.Compare(x1, y1);
            }
        }
    }
}
