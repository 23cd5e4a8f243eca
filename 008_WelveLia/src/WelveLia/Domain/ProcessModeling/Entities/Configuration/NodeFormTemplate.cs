/*
 * Shape settings for drawing a node: type names, size, text and style strings. Width and Height
 * carry a validation range of 1 to 20, which applies wherever data annotations are validated.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class NodeFormTemplate
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Type { get; set; }

    [Required]
    public string BaseType { get; set; }

    [Range(1, 20)]
    public double Width { get; set; }

    [Range(1, 20)]
    public double Height { get; set; }

    public string Text { get; set; }

    public string StyleText { get; set; }

    public string Style { get; set; }
}
