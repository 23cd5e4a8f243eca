/*
 * Issues, revokes and expires personal access tokens, keeping only a hash of each raw token in the
 * database. CreateToken loads the user, checks the expiry window and that the user has no active
 * token, then generates a random hex token, stores its hash and returns the raw value. The
 * revocation paths find records by hash or by user, mark them revoked, clear cached lookups
 * through the token provider and then save. RevokeExpiredTokens sweeps all active tokens past
 * their expiry and writes one security audit entry.
 */
using System.Security.Cryptography;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PersonalAccessTokenStatus = WelveLia.Domain.Core.Identity.Enums.PersonalAccessTokenStatus; 
using PersonalAccessToken = WelveLia.Domain.Core.Identity.Enitities.PersonalAccessToken; 

namespace WelveLia.Services.Core.Auth
{
    internal sealed class PersonalAccessTokenManager : IPersonalAccessTokenManager
    {
        private readonly PSDatabaseContext _dbContext;
        private readonly IPersonalAccessTokenHasher _tokenHasher;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IPersonalAccessTokenProvider _tokenProvider;
        private readonly ISecurityAuditService _securityAuditService;
        private readonly IStringLocalizer<SharedResource> _localizer;

        public PersonalAccessTokenManager(
            PSDatabaseContext dbContext, 
            IPersonalAccessTokenHasher tokenHasher, 
            UserManager<ApplicationUser> userManager,
            IPersonalAccessTokenProvider tokenProvider,
            ISecurityAuditService securityAuditService,
            IStringLocalizer<SharedResource> localizer
        )
        {
            _dbContext = dbContext;
            _tokenHasher = tokenHasher;
            _userManager = userManager;
            _tokenProvider = tokenProvider;
            _securityAuditService = securityAuditService;
            _localizer = localizer;
        }

        /// <summary>
        /// The returned raw token is the only copy, since just its hash is persisted, so the caller
        /// must hand it over now. An unknown userId throws NotFoundException before any validation
        /// runs.
        /// </summary>
        public async Task<string> CreateToken(Guid userId, Guid creatorId, DateTime expirationDate, CancellationToken cancelToken)
        {
            ApplicationUser? targetUser = await _userManager.FindByIdAsync(userId.ToString());
            if (targetUser == null)
            {
                throw new NotFoundException(_localizer["PAT_User_Not_Found"]);
            }

            // Validation runs before generation, so a rejected request writes nothing to the
            // database.
            await ValidateTokenCreation(targetUser, expirationDate, cancelToken);

            string rawToken = GenerateToken();
            // RevokeToken finds records by hashing the token again and comparing for equality, so
            // this relies on the hasher giving the same output for the same input.
            string tokenHash = _tokenHasher.Hash(rawToken);

            await _dbContext.PersonalAccessTokens.AddAsync(new PersonalAccessToken
            {
                TokenHash = tokenHash,
                UserId = userId.ToString(),
                CreatorId = creatorId.ToString(),
                CreationDate = DateTime.UtcNow,
                ExpirationDate = expirationDate
            }, cancelToken);

            await _dbContext.SaveChangesAsync(cancelToken);

            return rawToken;
        }

        public async Task RevokeToken(string token, CancellationToken cancelToken)
        {
            // An unknown or already-deleted token matches no row and the method returns without
            // error.
            string tokenHash = _tokenHasher.Hash(token);
            
            PersonalAccessToken? tokenEntity = await _dbContext.PersonalAccessTokens.FirstOrDefaultAsync(pat => pat.TokenHash == tokenHash, cancelToken);
            if (tokenEntity != null)
            {
                tokenEntity.Revoke();

                // The provider receives the raw token, which only this path has. The other
                // revocation paths must clear the cache by user instead.
                await _tokenProvider.InvalidateTokenCache(token, cancelToken);
                await _dbContext.SaveChangesAsync(cancelToken);
            }
        }

        public async Task RevokeUserToken(Guid userId, CancellationToken cancelToken)
        {
            // Only the newest active token is revoked. ValidateTokenCreation refuses a second
            // active token, but if several exist, older ones stay active.
            PersonalAccessToken? tokenEntity = await _dbContext.PersonalAccessTokens
                .Where(pat => pat.Status == PersonalAccessTokenStatus.Active)
                .Where(pat => pat.UserId == userId.ToString())
                .OrderByDescending(pat => pat.CreationDate)
                .FirstOrDefaultAsync(cancelToken);

            if (tokenEntity != null)
            {
                tokenEntity.Revoke();

                await _tokenProvider.InvalidateCacheByUser(userId, cancelToken);
                await _dbContext.SaveChangesAsync(cancelToken);
            }
        }

        public async Task RevokeExpiredTokens(CancellationToken cancelToken)
        {
            DateTime currentDate = DateTime.UtcNow;
            
            // The comparison uses <=, so a token whose expiry equals the captured current time
            // counts as expired.
            List<PersonalAccessToken> expiredTokens = await _dbContext.PersonalAccessTokens
                .Where(pat => pat.Status == PersonalAccessTokenStatus.Active)
                .Where(pat => pat.ExpirationDate <= currentDate)
                .ToListAsync(cancelToken);

            foreach (PersonalAccessToken token in expiredTokens)
            {
                token.Status = PersonalAccessTokenStatus.Revoked;
                Guid userId = new Guid(token.UserId);
                // Invalidation runs once per expired token, so a user with two expired tokens is
                // invalidated twice.
                await _tokenProvider.InvalidateCacheByUser(userId, cancelToken);
            }

            // The audit entry is written even when nothing expired. The count passed to the
            // message is then zero.
            await _dbContext.SaveChangesAsync(cancelToken);

            SecurityLogArguments<SecurityLoggableAction> infoArguments = new()
            {
                Action = SecurityLoggableAction.PersonalAccessTokensRevoked,
                ActionResult = AuditOperationResult.Success,
                Subject = AuditSubject.System,
                Resource = nameof(PersonalAccessToken),
                CurrentValue = new { Status = "Expired" },
                PreviousValue = new { Status = "Active" },
                Message = _localizer["PAT_Expired_Revoked", expiredTokens.Count]
            };
            await _securityAuditService.LogInfo(infoArguments, cancelToken);
        }

        private static string GenerateToken()
        {
            // 32 lowercase hex characters, which is 16 random bytes or 128 bits, drawn from the
            // cryptographic generator.
            return RandomNumberGenerator.GetHexString(32, true);
        }

        private async Task ValidateTokenCreation(ApplicationUser user, DateTime expirationDate, CancellationToken cancelToken)
        {
            // The expiry must lie strictly in the future and at most 90 days ahead. For example,
            // 30 days passes, while 90 days plus one hour fails the next check.
            if (expirationDate <= DateTime.UtcNow)
            {
                throw new BusinessValidationException(_localizer["PAT_Expiration_Min"]);
            }

            if (expirationDate - DateTime.UtcNow > TimeSpan.FromDays(90))
            {
                throw new BusinessValidationException(_localizer["PAT_Expiration_Max"]);
            }

            // Any active token for the user blocks creation, whatever its expiry. Expired tokens
            // still count until RevokeExpiredTokens marks them revoked.
            bool activeTokenExists = await _dbContext.PersonalAccessTokens
                .Where(token => token.Status == PersonalAccessTokenStatus.Active)
                .Where(token => token.UserId == user.Id)
                .AnyAsync(cancelToken);

            if (activeTokenExists)
            {
                throw new BusinessValidationException(_localizer["PAT_Already_Exist"]);
            }
        }
    }
}
