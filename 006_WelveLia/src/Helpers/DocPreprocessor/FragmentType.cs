/*
 * Document fragment categories. The default value is Paragraph, the first member, not Unknown.
 */
namespace WelveLia.Helpers.DocPreprocessor;

/// <summary>Тип фрагмента документа.</summary>
public enum FragmentType
{
    Paragraph,
    Heading,
    ListItem,
    Table,
    Image,
    Code,
    Quote,
    HorizontalRule,
    Unknown,
}
