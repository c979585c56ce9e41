using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using act.web.api.Auth;
using act.web.api.Models;

namespace act.web.api.Security
{
    /// <summary>
    /// The request's authentication, shared by the authorize and cache-refresh routes and the secure
    /// message filter.
    /// </summary>
    public static class ActAuthentication
    {
        /// <summary>
        /// Basic with the Act-Database-Name header logs on in a new session, and Bearer takes a token
        /// whose session is still held. Returns the session's claims, or null for none.
        /// </summary>
        public static TokenClaims Authenticate(HttpRequestMessage request, IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator)
        {
            var authorization = request.Headers.Authorization;

            if (authorization?.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) == true)
            {
                var claims = parser.Parse(authorization.Parameter);

                return claims != null && provider.GetInstance(claims) != null ? claims : null;
            }

            if (authorization?.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) != true
                || !request.Headers.TryGetValues("Act-Database-Name", out var databases))
            {
                return null;
            }

            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter ?? "")).Split(new[] { ':' }, 2);

            return credentials.Length < 2 ? null : authenticator.Logon(credentials[0], credentials[1], databases.First());
        }
    }
}
