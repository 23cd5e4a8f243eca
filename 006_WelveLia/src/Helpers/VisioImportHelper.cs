/*
 * Builds the Visio import mapping table. Comparison entries are read from the stream, and each
 * master's universal name, with any numeric suffix removed, is mapped to a target notation element
 * by the shared mapper. The rows are ordered by DestinationTitle and then by source title.
 */
using WelveLia.Models;
using WelveLia.VisioTools;
using WelveLia.VisioTools.MapNotations;
using WelveLia.VisioTools.MapNotations.DefaultBmpnNotation;
using WelveLia.VisioTools.Schema.Master;
using WelveLia.VisioTools.Comparison;
using Dapper;

namespace WelveLia.Helpers;

public static class VisioImportHelper 
{
    public static IReadOnlyCollection<VisioComparisionGetModel> GenerateComparison(Stream stream, VisioComparisionSettingsModel settings)
    {
        var comparisons = VisioImportComparisionHelper.GenerateComparisions(stream);
        
        var result = comparisons.Select(p => 
        {
            // The numbering is stripped before mapping, so numbered copies of a master map to the
            // same element.
            var masterName = _notationMapper.MapElement(RemoveNumbering(p.NameU));       
            var source = new VisioComparisionSourceModel(p.ID, p.Name, p.IcoBase64);
            return new VisioComparisionGetModel(source, masterName);
        })
        .OrderBy(p => p.DestinationTitle)
        .ThenBy(p => p.Source.Title)
        .AsList();

        return result;
    }

    private readonly static IMapVisioNotation _notationMapper = new MapVisioToBpmn();

    private static string RemoveNumbering(string masterName)
    {
        // Null is returned as is instead of being passed on.
        if (masterName == null)
            return masterName;

        int lastDotIndex = masterName.LastIndexOf('.');
        // Only a final segment after the last dot that parses as an integer is removed. For
        // example, "Process.2" becomes "Process", while "Process.Sub" and "Process." are
        // unchanged.
        if (lastDotIndex != -1 && lastDotIndex < masterName.Length - 1)
        {
            var afterDot = masterName[(lastDotIndex + 1)..];

            if (int.TryParse(afterDot, out _))
            {
                return masterName[..lastDotIndex];
            }
        }

        return masterName;
    }
}
