/*
 * Request body for an export under a parent node: image bytes plus nested file options, whose JSON
 * keys are pinned by attributes.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Map.Export
{
    public class ExportProcessRequest
    {
        public NodeViewModel ParentNode { get; set; }

        public byte[] ImageData { get; set; }

        /// <summary>
        /// Pinned to file_options; ParentNode and ImageData have no attribute, so their JSON names
        /// follow serializer settings.
        /// </summary>
        [JsonPropertyName("file_options")]
        public FileOptionsRequest FileOptions { get; set; }
    }

    public class FileOptionsRequest
    {
        [JsonPropertyName("file_type")]
        public string FileType { get; set; }

        [JsonPropertyName("file_suggested_title")]
        public string FileSuggestedTitle { get; set; }

    }
}
