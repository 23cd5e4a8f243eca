/*
 * Resolves a connector shape's ConnectionType by looking up its MasterId in an injected map from
 * IDs to names and parsing the name found as an enum value.
 */
using WelveLia.Shared.Enums;
using WelveLia.VisioTools.Comparison;
using WelveLia.VisioTools.Schema.Base;
using System;
using System.Collections.Generic;

namespace WelveLia.VisioTools.MapNotations.Common
{
    public sealed class DefaultConnectorTypeResolver: IConnectorTypeResolver
    {
        private Dictionary<int, string> _comparisons;

        public DefaultConnectorTypeResolver(Dictionary<int, string> comparisons)
        {
            _comparisons = comparisons;
        }

        public ConnectionType? Resolve(Shape shape)
        {
            // A null map, an unmapped MasterId or text that Enum.TryParse rejects (it matches
            // names case-sensitively) each yield null instead of throwing.
            if (_comparisons == null)
                return null;

            if (!_comparisons.TryGetValue(shape.MasterId, out var value))
                return null;

            if (!Enum.TryParse<ConnectionType>(value, out var connectionType))
                return null;

            return connectionType;
        }
    }
}
