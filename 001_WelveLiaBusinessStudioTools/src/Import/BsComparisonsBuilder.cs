using WelveLia.BusinessStudioTools.Import.Bpmn;
using WelveLia.BusinessStudioTools.Import.Epc;
using WelveLia.BusinessStudioTools.Parsing;
using WelveLia.BusinessStudioTools.Schema;
using WelveLia.VisioTools.Comparison;
using WelveLia.VisioTools.Helpers;
using WelveLia.VisioTools.MapNotations;

namespace WelveLia.BusinessStudioTools.Import;

/// <summary>
/// Builds the VDX master-id to PSM type name dictionary used to rename shapes from Business Studio sources.
/// </summary>
internal sealed class BsComparisonsBuilder(BsModelRegistry registry)
{
    /// <summary>
    /// Produces the VDX master-id to PSM type name map for a diagram by
    /// running the parent activity's dialect (EPC or BPMN) over the
    /// diagram's comparison VDX. Returns an empty dictionary when the
    /// referenced activity is missing.
    /// </summary>
    /// <param name="diagram">The activity diagram the comparison is built for.</param>
    public Dictionary<int, string> Build(BsActivityDiagramFile diagram)
    {
        // A missing owner activity yields an empty map rather than an error, so no master gets
        // renamed.
        var ownerActivity = registry.Index<BsActivityObsolete>().GetByKey(diagram.GuidOwner);
        if (ownerActivity == null)
        {
            return new Dictionary<int, string>();
        }

        // The notation match ignores case, so "EPC" and "Bpmn" both resolve. Import calls this
        // method before its own switch, so an unsupported type throws here first.
        IMapVisioNotation mapper = ownerActivity.ActivityType.ToLower() switch
        {
            "epc" => new BsMapVisioToEpc(),
            "bpmn" => new BsMapVisioToBpmn(),
            _ => throw new NotSupportedException(
                $"Comparisons building for {ownerActivity.ActivityType} notation from Business Studio is not supported."),
        };

        using var stream = new MemoryStream(diagram.FileBytes);
        var comparisons = VisioImportComparisionHelper.GenerateComparisions(stream);

        var patterns = new Dictionary<int, string>(comparisons.Count);
        foreach (var master in comparisons)
        {
            // Numbering is stripped so numbered copies of one master share a lookup name. A null
            // result means there is no usable name, and the master is skipped.
            var sourceMasterName = NumberingHelper.RemoveNumbering(master.NameU);
            if (sourceMasterName is null)
            {
                continue;
            }

            var mapped = mapper.MapElement(sourceMasterName);
            if (mapped is null)
            {
                continue;
            }

            // If a master ID repeats, TryAdd keeps the first mapping instead of throwing.
            patterns.TryAdd(master.ID, mapped);
        }

        return patterns;
    }
}
