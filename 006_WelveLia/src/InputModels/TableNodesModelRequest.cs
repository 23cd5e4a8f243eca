/*
 * Carries a batch of node placements, each with an id, an x and y position, a width and a height.
 * Nodes, id, width and height bind to explicit lowercase JSON names, while X and Y carry no
 * explicit name.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WelveLia.InputModels;

public class TableNodesModelRequest
{
    [Required]
    [JsonPropertyName("nodes")]
    public DataSetParams[] Nodes { get; set; }

    public class DataSetParams
    {
        [Required]
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [Required]
        public double X { get; set; }

        [Required]
        public double Y { get; set; }

        [Required]
        [JsonPropertyName("width")]
        public double Width { get; set; }

        [Required]
        [JsonPropertyName("height")]
        public double Height { get; set; }

    }
}
