namespace WelveLia.AI.Services.BiExports;

/// <summary>State of a BI export as the resolver computes it.</summary>
public enum BiExportState { NotGenerated, Queued, Generating, Ready, NeedsRefresh, Failed }
