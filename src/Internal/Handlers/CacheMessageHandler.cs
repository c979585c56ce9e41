using System.Net;
using System.Net.Http;
using act.web.api.Auth;
using act.web.api.Models;
using log4net;

namespace act.web.api.Internal.Handlers
{
    /// <summary>
    /// The cache-refresh route: drops the sessions held for the caller's database, so that later
    /// logons read it afresh, and answers how many were dropped.
    /// </summary>
    public class CacheMessageHandler : AuthMessageHandler
    {
        public CacheMessageHandler(IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator, ILog log)
            : base(parser, provider, authenticator, log)
        {
        }

        protected override HttpResponseMessage Reply(HttpRequestMessage request, TokenClaims claims)
        {
            return request.CreateResponse(HttpStatusCode.OK, Provider.Refresh(claims.Database));
        }
    }
}
