/*
 * Bundles PDF bytes and file name with success and denied counts, plus warnings for empty and
 * failed maps.
 */
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels.Map.Export;

public sealed record ProcessMapPdfResult(
    byte[] FileBytes,
    string FileName,
    int SuccessCount,
    int DeniedCount,
    IReadOnlyList<MapWarningEntry> EmptyMaps,
    IReadOnlyList<MapWarningEntry> FailedMaps);
