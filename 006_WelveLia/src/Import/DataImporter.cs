/*
 * Builds the importer that turns a process model stream into a PSImportModel, choosing it once
 * from the settings format when the DataImporter is constructed. Every later GetImportModel call
 * goes to that single importer, so one instance always reads one format.
 */
namespace WelveLia.Import;

using BpmnTools;

using BusinessStudioTools;

using JsonTools;

using Microsoft.Extensions.Localization;

using WelveLia.Domain.ProcessModeling.Enums;

using PmmCore;

using PmmTools;

using VisioTools;

public readonly struct DataImporterSettings {
    public required string Notation { get; init; }

    public required PsFileFormat Format { get; init; }

    public Dictionary<int, string>? VisioComparisons { get; init; }
}

public sealed class DataImporter {
    private readonly IImport import;

    /// <summary>
    /// Notation is read only for the Bis format, where it is lower-cased, so "EPC" and "epc" both
    /// pick the EPC importer. VisioComparisons is passed only to the Visio importer. An unmatched
    /// notation or format throws here, when the object is built, rather than on import.
    /// </summary>
    public DataImporter(DataImporterSettings settings, IStringLocalizer<SharedResource> localizer) {
        import = settings.Format switch {
            PsFileFormat.Pmm => new PSModelFromPmmImport(),
            PsFileFormat.Bpmn => new PSModelFromBpmnImport(),
            PsFileFormat.Json => new PSModelFromJsonImport(),
            PsFileFormat.Visio => PSModelFromVisioImport.CreateBpmnImporter(settings.VisioComparisons),
            PsFileFormat.VisioExported => new PSModelFromVisioExportedMapImport(),
            PsFileFormat.Bis => settings.Notation.ToLower() switch {
                "epc" => PSModelFromBsImporter.CreateEpcImporter(),
                "bpmn" => PSModelFromBsImporter.CreateBpmnImporter(),
                _ => throw new NotSupportedException(localizer["ExportedMapNotSupported"])
            },
            _ => throw new NotImplementedException(localizer["ExportedMapNotSupported"])
        };
    }

    /// <summary>
    /// Passes the stream and the importChildMap flag to the importer chosen by the constructor.
    /// </summary>
    public PSImportModel GetImportModel(Stream data, bool importChildMap = false)
        => import.GetImportModel(data, importChildMap);
}
