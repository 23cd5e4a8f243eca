using WelveLia.PmmCore;
using WelveLia.VisioTools.Comparison;

namespace WelveLia.VisioTools;

/// <summary>
/// Imports a .vsdx whose masters already carry the BPMN element names (a map exported to Visio), so
/// no comparison table comes from the user: each used master's id maps to its NameU, then the BPMN
/// importer runs on the same file.
/// </summary>
public class PSModelFromVisioExportedMapImport : IImport
{
    public PSImportModel GetImportModel(Stream data, bool importAllPages = false)
    {
        using var buffer = new MemoryStream();
        data.CopyTo(buffer);
        var bytes = buffer.ToArray();
        var comparisons = VisioImportComparisionHelper.GenerateComparisions(new MemoryStream(bytes))
            .Where(m => m.NameU is not null)
            .ToDictionary(m => m.ID, m => m.NameU!);
        return PSModelFromVisioImport.CreateBpmnImporter(comparisons).GetImportModel(new MemoryStream(bytes), importAllPages);
    }
}
