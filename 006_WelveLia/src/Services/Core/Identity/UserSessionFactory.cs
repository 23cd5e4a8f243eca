/*
 * Builds a UserSession for a token from the current HTTP request, parsing the User-Agent header
 * into client, device and OS text and taking the remote IP address. It returns null when there is
 * no HTTP context, the token has no user, or the header is missing or empty.
 */
using Microsoft.AspNetCore.Http;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Domain.Core.Identity.Enitities;
using UAParser;

namespace WelveLia.Services.Core.Identity
{
    internal sealed class UserSessionFactory : IUserSessionFactory, IScopedService
    {
        private IHttpContextAccessor _contextAccessor;
        public UserSessionFactory(IHttpContextAccessor contextAccessor)
        {
            _contextAccessor = contextAccessor;
        }

        /// <summary>
        /// A single parser instance is created once for the type and shared by every factory
        /// instance across requests.
        /// </summary>
        private static readonly Parser Parser = Parser.GetDefault();
        public UserSession Create(UserToken userToken)
        {
            var context = _contextAccessor.HttpContext;
            if (context == null || userToken.UserId == null)
                return null;

            var req = context.Request;
            var conn = context.Connection;

            var ua = req.Headers.UserAgent;
            if (string.IsNullOrEmpty(ua))
                return null;

            var userAgent = Parser.Parse(ua);

            // The start time comes from the token's entry date, not the current clock, and
            // IpAddress stays null when the connection reports no remote address.
            var result = new UserSession
            {
                UserTokenId = userToken.Id,
                UserId = userToken.UserId,
                StartedAt = userToken.EntryDate,
                WebClient = $"{userAgent.UA}",
                Device = $"{userAgent.Device}, {userAgent.OS}",
                IpAddress = conn.RemoteIpAddress?.ToString()
            };

            return result;
        }
    }
}
