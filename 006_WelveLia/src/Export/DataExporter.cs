/*
 * Picks an IExport implementation for the requested PsFileFormat once, at construction, and later
 * runs it over the data object supplied with it, returning the produced file as bytes.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Export.Excel;
using WelveLia.PmmTools;
using WelveLia.Shared.Interfaces;

namespace WelveLia.Export
{
    public sealed class DataExporter
    {
        private readonly IExport _export;
        private readonly object _data;

        public DataExporter(PsFileFormat fileFormat, object data)
        {
            _data = data;
            // Only Pmm, Pmc and Excel are mapped; any other value throws NotImplementedException
            // from the constructor.
            _export = fileFormat switch
            {
                PsFileFormat.Pmm => new PSModelToPmmExport(),
                PsFileFormat.Pmc => new PSModelToPmcExport(),
                PsFileFormat.Excel => new ExcelFromTemplateExport(),
                _ => throw new NotImplementedException()
            };
        }

        public async Task<byte[]> GetFileByteArray()
        {
            return await _export.GetExportFileByteArray(_data);
        }
    }
}
