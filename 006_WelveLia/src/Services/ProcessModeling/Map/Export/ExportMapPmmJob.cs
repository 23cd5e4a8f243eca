using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.ProcessModeling.Map.Export;

/// <summary>Job til baggrundseksport af et kort.</summary>
public sealed record ExportMapPmmJob(Guid JobId, string DownloadToken, Guid MapId, Guid BranchId, PsFileFormat Format,
    MapExportOptions Options, IReadOnlyCollection<Guid> SelectedNodeIds, IReadOnlyCollection<ExportMapPmmClaim> UserClaims, string FileName);
