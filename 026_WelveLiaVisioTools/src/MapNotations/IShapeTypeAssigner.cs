using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations
{
    /// <summary>
    /// Each implementation decides which notation element a shape becomes.
    /// </summary>
    public interface IShapeTypeAssigner
    {
        /// <summary>
        /// Maps the Visio shape to notation-specific element name.
        /// </summary>
        string AssignType(Shape shape);
    }
}
