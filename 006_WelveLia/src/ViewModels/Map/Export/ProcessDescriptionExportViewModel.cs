/*
 * Carries only the Guid of the process whose description is exported.
 */
namespace WelveLia.ViewModels.Map.Export
{
    public class ProcessDescriptionExportViewModel
    {
        public Guid ProcessId { get; set; }
    }
}
