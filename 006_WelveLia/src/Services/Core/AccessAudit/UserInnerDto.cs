using WelveLia.ViewModels.User;

namespace WelveLia.Services.Core.AccessAudit;

/// <summary>접근 조회 결과의 사용자 요약.</summary>
internal record UserInnerDto(
  string Id,
  string UserName,
  string DisplayName,
  bool Inactive,
  string RoleName,
  LicenseInfoLiteDto LicenseInfo);
