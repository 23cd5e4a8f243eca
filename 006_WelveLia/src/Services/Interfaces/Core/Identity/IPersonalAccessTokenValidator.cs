/*
 * Checks a personal access token string and returns a validation result.
 */
using WelveLia.DTOs.Core.Identity;

namespace WelveLia.Services.Interfaces.Core.Identity;

public interface IPersonalAccessTokenValidator
{
    Task<PatValidationResult> Validate(string token, CancellationToken cancelToken);
}
