/*
 * Share entry adding its own id and user id to the Role inherited from ShareUpdateDto.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels.Share;

public record ShareGetDto(Guid Id, string UserId, AccessRole Role) : ShareUpdateDto(Role);
