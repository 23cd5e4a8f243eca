using QLicenseCore;

namespace WelveLia.ViewModels.User;

/// <summary>The kind of a user's active licence and whether it is a shared (concurrent) one.</summary>
public record LicenseInfoLiteDto(PMLicenseTypes LicenseType, bool IsConcurrent);
