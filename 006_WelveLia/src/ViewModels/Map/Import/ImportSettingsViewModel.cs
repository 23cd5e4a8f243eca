/*
 * Import options: optional parent node, three inclusion flags defaulting to false, and an
 * int-to-string mapping.
 */
namespace WelveLia.ViewModels.Map.Import
{
    public class ImportSettingsViewModel
    {
        public NodeViewModel? ParentNode { get; set; }

        public bool ImportChildMap { get; set; }

        public bool ImportChildOrgStructProperties { get; set; }

        public bool ImportComments { get; set; }

        /// <summary>
        /// Init-only, and starts empty rather than null.
        /// </summary>
        public Dictionary<int, string> VisioComparision { get; init; } = [];
    }
}
