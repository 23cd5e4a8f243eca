/*
 * Builds a read-only two-level lookup: first by set order number, then by notation code compared
 * case-insensitively, giving an element name. For example, [6]["EPC"] gives "role".
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace WelveLia.Common
{
    /// <summary>
    /// Справочник: значение <c>OrgStructureObjectSource.object_source_elements</c> по паре
    /// (<c>type_description.set_order</c>, код нотации в таблице <c>subordination_notation</c>).
    /// </summary>
    public static class OrgStructureObjectSourceElements
    {
        /// <summary>
        /// Each call builds a new frozen map in which only the epc entry varies, so bpmn, vad and
        /// archimate give the same names for every set order. The comparer is passed again because
        /// ToFrozenDictionary needs its own comparer to keep case-insensitive lookups.
        /// </summary>
        private static FrozenDictionary<string, string> Pairs(string epcElementName) =>
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["bpmn"] = "horizontalRoad",
                ["vad"] = "organization_unit",
                ["epc"] = epcElementName,
                ["archimate"] = "business_actor"
            }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// <c>set_order</c> 1/3/6 для EPC даёт разное имя; 2 — всегда <c>person</c>.
        /// </summary>
        public static readonly FrozenDictionary<int, FrozenDictionary<string, string>> ELEMENT_BY_NOTATION_BY_SET_ORDER =
            new Dictionary<int, FrozenDictionary<string, string>>
            {
                [1] = Pairs("organizational_unit"),
                [2] = Pairs("person"),
                [3] = Pairs("organizational_unit"),
                [6] = Pairs("role")
            }.ToFrozenDictionary();
    }
}
