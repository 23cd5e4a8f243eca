/*
 * Drawing style of a notation element: size, text, fill and border colors, border type and font
 * flags. UpdateByStyles overwrites these values from another instance while this object keeps its
 * own Id, so an existing row takes new styles without changing its key.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class NotationElementStyles : ICachedResource
{
    [Key]
    public Guid Id { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public string TextColor { get; set; }

    public string FillColor { get; set; }

    public string BorderColor { get; set; }

    public string BorderType { get; set; }

    public bool BorderDashed { get; set; }

    public int FontSize { get; set; }

    public bool FontBold { get; set; }

    public bool FontItalic { get; set; }

    public bool FontUnderline { get; set; }

    public bool FontStrikethrough { get; set; }

    /// <summary>
    /// Copies every style field except Id. A null argument throws on the first assignment, before
    /// any field changes.
    /// </summary>
    public void UpdateByStyles(NotationElementStyles styles)
    {
        Width = styles.Width;
        Height = styles.Height;
        TextColor = styles.TextColor;
        FillColor = styles.FillColor;
        BorderColor = styles.BorderColor;
        BorderType = styles.BorderType;
        BorderDashed = styles.BorderDashed;
        FontSize = styles.FontSize;
        FontBold = styles.FontBold;
        FontItalic = styles.FontItalic;
        FontUnderline = styles.FontUnderline;
        FontStrikethrough = styles.FontStrikethrough;
    }
}
