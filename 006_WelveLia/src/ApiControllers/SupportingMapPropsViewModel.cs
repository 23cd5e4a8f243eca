/*
 * Holds five untyped lists of supporting map data (levels, node templates, notation elements,
 * notations and properties) as settable properties.
 */
using System.Collections.Generic;

namespace WelveLia.ApiControllers
{
    public class SupportingMapPropsViewModel
    {
        public List<object> Levels { get; set; }
        public List<object> NodeTemplates { get; set; }
        public List<object> NotationElements { get; set; }
        public List<object> Notations { get; set; }
        public List<object> Properties { get; set; }
    }
}
