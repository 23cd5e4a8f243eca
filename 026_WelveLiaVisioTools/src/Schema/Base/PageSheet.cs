/*
 * Page-level ShapeSheet that inherits all cell and section lookups unchanged.
 */
namespace WelveLia.VisioTools.Schema.Base;

public class PageSheet : ShapeSheet { }
