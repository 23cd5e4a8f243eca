/*
 * File extensions as string constants that include the leading dot, ready to compare with or
 * append to file names.
 */
namespace WelveLia.Domain.ProcessModeling.Enums
{
    public static class FileFormat
    {
        public const string PMC = ".pmc";
        public const string BPMN = ".bpmn";
        public const string PMM = ".pmm";
        public const string VSDX = ".vsdx";
        public const string JSON = ".json";
        public const string XLSX = ".xlsx";
        public const string XML = ".xml";
    }
}
