using WelveLia.VisioTools.MapNotations;

namespace WelveLia.BusinessStudioTools.Import.Epc
{
    /// <summary>
    /// Maps Business Studio (PSM) element types to EPC Visio master names.
    /// </summary>
    internal sealed class BsMapVisioToEpc : IMapVisioNotation
    {
        /// <summary>
        /// Keys match without regard to case. Both document kinds map to "document", and Material
        /// and Information both map to "entity". "Operator" is kept as is so BsEpcShapeTypeAssigner
        /// can resolve the concrete connector. Unlisted names return null, and the comparisons
        /// builder skips them. Either connector master name maps to Default.
        /// </summary>
        private static readonly Dictionary<string, string> Mappings = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Function"] = "activity",
            ["Event"] = "event",
            ["Operator"] = "Operator",
            ["Process interface"] = "interface",
            ["Organization unit"] = "organizational_unit",
            ["Paper document"] = "document",
            ["Electronic document"] = "document",
            ["Database"] = "database",
            ["Material"] = "entity",
            ["Information system"] = "it_system",
            ["Information"] = "entity",
            ["Set of object"] = "cluster_information",
            ["Term"] = "input",
            ["Dynamic connector"] = "Default",
            ["Динамическая соединительная линия"] = "Default",
        };

        /// <summary>
        /// Maps a PSM element type to an EPC Visio master name.
        /// </summary>
        public string? MapElement(string visioElementName) => Mappings.GetValueOrDefault(visioElementName);
    }
}
