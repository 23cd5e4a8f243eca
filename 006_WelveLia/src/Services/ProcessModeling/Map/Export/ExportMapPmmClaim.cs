namespace WelveLia.Services.ProcessModeling.Map.Export;

/// <summary>Én claim-type/værdi fra eksporterens identitet.</summary>
public sealed record ExportMapPmmClaim(string Type, string Value);
