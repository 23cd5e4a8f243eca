/*
 * Three independent flags choosing which configuration parts an export includes; each defaults to
 * false.
 */
namespace WelveLia.ViewModels.Map.Export
{
    public class ConfigurationExportViewModel
    {
        public bool ExportDirectories { get; set; }

        public bool ExportPropertyTemplate { get; set; }

        public bool ExportNotation { get; set; }
    }
}
