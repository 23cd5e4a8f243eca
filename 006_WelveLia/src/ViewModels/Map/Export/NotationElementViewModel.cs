/*
 * A notation element with its notation's id and name, the element's internal and display names,
 * and its properties.
 */
namespace WelveLia.ViewModels.Map.Export
{
    public class NotationElementViewModel
    {
        public int NotationId { get; set; }

        public string NotationName { get; set; }

        public string ElementName { get; set; }

        public string ElementDisplayName { get; set; }

        /// <summary>
        /// Not initialized, so null until assigned.
        /// </summary>
        public List<NotationElementPropertyViewModel> Properties { get; set; }
    }
}
