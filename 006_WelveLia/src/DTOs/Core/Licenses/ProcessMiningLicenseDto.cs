/*
 * Positional record of an uploaded license: validity window, upload time, status, activity flag
 * and project.
 */
using QLicenseCore;

namespace WelveLia.DTOs.Core.Licenses;

public sealed record ProcessMiningLicenseDto(
    int Id,
    string LicenseUid,
    string Type,
    DateTime StartDate,
    DateTime EndDate,
    DateTime UploadedAt,
    LicenseStatus Status,
    bool IsActive,
    string ProjectName
);
