/*
 * Checks a raw personal access token by loading its stored data through the token provider and
 * gathering each failed check as an exception, so callers receive every problem at once.
 */
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.DTOs.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.Services.Core.Auth;

/// <summary>
/// Validates personal access tokens.
/// </summary>
internal sealed class PersonalAccessTokenValidator : IPersonalAccessTokenValidator
{
    private IPersonalAccessTokenProvider _tokenProvider;
    private IStringLocalizer<SharedResource> _localizer;
    public PersonalAccessTokenValidator(
        IPersonalAccessTokenProvider tokenProvider,
        IStringLocalizer<SharedResource> localizer)
    {
        _tokenProvider = tokenProvider;
        _localizer = localizer;
    }

    /// <summary>
    /// Evaluate token existence, status and expiration.
    /// </summary>
    /// <param name="token">The raw PAT value.</param>
    /// <param name="cancelToken">Cancellation token.</param>
    public async Task<PatValidationResult> Validate(string token, CancellationToken cancelToken)
    {
        var errors = new List<Exception>();
        var tokenData = await _tokenProvider.GetToken(token, cancelToken);

        if (tokenData is null)
        {
            errors.Add(new NotFoundException(_localizer["PAT_Not_Found"]));
        }

        // A missing token also fails this check, because null compared with Active is unequal, so
        // it reports both not-found and inactive.
        if (tokenData?.Status != PersonalAccessTokenStatus.Active)
        {
            errors.Add(new BusinessValidationException(_localizer["PAT_Inactive"]));
        }

        // A null expiration date or a missing token makes this lifted comparison false, adding no
        // expiry error; a token expiring exactly now counts as expired.
        if (tokenData?.ExpirationDate <= DateTime.UtcNow)
        {
            errors.Add(new BusinessValidationException(_localizer["PAT_Expired"]));
        }

        return errors is { Count: > 0 } ? PatValidationResult.Failure(errors) : PatValidationResult.Success();
    }
}
