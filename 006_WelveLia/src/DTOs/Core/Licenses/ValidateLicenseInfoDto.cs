namespace WelveLia.DTOs.Core.Licenses;

/// <summary>
/// Represents the validation result of a license.
/// </summary>
/// <param name="IsValid">Indicates whether the license is valid.</param>
/// <param name="isCompetitive">Indicates whether the license is competitive.</param>
public record ValidateLicenseInfoDto(bool IsValid, bool isCompetitive);
