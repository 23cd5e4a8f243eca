/*
 * Mirrors the PDF export result, but also carries a content type for the returned file bytes.
 */
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels.Map.Export;

public sealed record ProcessMapScreenshotResult(
    byte[] FileBytes,
    string ContentType,
    string FileName,
    int SuccessCount,
    int DeniedCount,
    IReadOnlyList<MapWarningEntry> EmptyMaps,
    IReadOnlyList<MapWarningEntry> FailedMaps);
