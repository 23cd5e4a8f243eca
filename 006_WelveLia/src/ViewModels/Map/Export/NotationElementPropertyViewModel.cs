/*
 * One property of a notation element: internal name, display name, basic-node flag.
 */
namespace WelveLia.ViewModels.Map.Export
{
    public class NotationElementPropertyViewModel
    {
        public string PropertyName { get; set; }

        public string PropertyDisplayName { get; set; }

        public bool IsBasicNodeProperty { get; set; }
    }
}
