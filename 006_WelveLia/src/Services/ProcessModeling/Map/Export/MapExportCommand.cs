using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map.Export;

/// <summary>
/// default(MapExportCommand) bypasses the required members, leaving both ids empty and Exporter and
/// SelectedNodeIds null.
/// </summary>
public record struct MapExportCommand {
    /// <summary>Id på kortet.</summary>
    public required Guid MapId {
        get;
        init;
    }

    /// <summary>Id på den gren af kortet som eksporten hentes fra.</summary>
    public required Guid BranchId {
        get;
        init;
    }

    /// <summary>Brugeren der starter eksporten.</summary>
    public required UserDto Exporter {
        get;
        init;
    }

    /// <summary>Hvilket format filen dannes i.</summary>
    public required PsFileFormat Format {
        get;
        init;
    }

    /// <summary>De bokse/linjer der skal eksporteres.</summary>
    public required IReadOnlyCollection<Guid> SelectedNodeIds {
        // Struct equality compares this collection by reference, not by its contents.
        get;
        init;
    }
}
