namespace WelveLia.Services.ProcessModeling.Map.Export;

/// <summary>En færdig eksportfil med indhold, indholdstype, filnavn og brugerens id.</summary>
public sealed record PmmExportFile(byte[] Bytes, string ContentType, string FileName, Guid UserId);
