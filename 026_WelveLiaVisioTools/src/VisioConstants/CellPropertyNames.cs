/*
 * String names of Visio ShapeSheet cells and sections and of package part paths, kept in one place
 * so lookups match the file's exact spelling.
 */
namespace WelveLia.VisioTools.VisioConstants
{
    public static class CellPropertyNames
    {
        public const string PinX = "PinX";
        public const string PinY = "PinY";
        public const string Width = "Width";
        public const string Height = "Height";
        public const string PageWidth = "PageWidth";
        public const string PageHeight = "PageHeight";
        public const string X = "X";
        public const string Y = "Y";
        public const string Relationships = "Relationships";
        public const string TxtPinX = "TxtPinX";
        public const string TxtPinY = "TxtPinY";
        public const string Value = "Value";
        public const string BeginX = "BeginX";
        public const string BeginY = "BeginY";
        public const string EndX = "EndX";
        public const string EndY = "EndY";
        public const string Angle = "Angle";

        /// <summary>
        /// The cell string is FillForegnd, so lookups must use this value and not the property
        /// name.
        /// </summary>
        public const string FillForeground = "FillForegnd";
        public const string FillPattern = "FillPattern";
        public const string LineColor = "LineColor";
        
        /// <summary>
        /// Character section cells: CharStyle maps to the cell Style, CharColor to Color, and so
        /// on.
        /// </summary>
        public const string CharStyle = "Style";
        public const string CharColor = "Color";
        public const string CharStrikethru = "Strikethru";
        public const string CharSize = "Size";
    }

    /// <summary>
    /// These are the same strings as CellPropertyNames.BeginX and EndX and equal the ConnectType
    /// member names, so ConnectType.BeginX.ToString() matches BeginX.
    /// </summary>
    public static class ConnectionTypeNames
    {
        public const string BeginX = "BeginX";
        public const string EndX = "EndX";
    }

    public static class SectionNames
    {
        public const string Property = "Property";

        public const string User = "User";

        public const string Actions = "Actions";

        public const string Connection = "Connection";

        public const string Character = "Character";

        public const string Geometry = "Geometry";
    }

    /// <summary>
    /// Absolute part paths inside the .vsdx zip package, each starting with a slash.
    /// </summary>
    public static class VisioStructurePackage
    {
        public const string App = "/docProps/app.xml";
        public const string Document = "/visio/document.xml";
        public const string Pages = "/visio/pages/pages.xml";
        public const string Masters = "/visio/masters/masters.xml";
    }
}
