/*
 * Shares AuthMessageHandler.Authenticate, so a Basic request here opens a new session on every
 * call. The session that is found is put in the request properties under ActFramework, where
 * actions can read it. Setting actionContext.Response stops the action from running.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using act.web.api.Auth;
using act.web.api.Internal.Handlers;
using act.web.http.Services;
using log4net;

namespace act.web.api.Security
{
    /// <summary>Authenticates the caller of any action (else 401) and asks the rate limit (else 429).</summary>
    public class SecureMessageAttribute : ActionFilterAttribute
    {
        public const string ActFrameworkProperty = "ActFramework";

        private readonly IJsonWebTokenParser parser;
        private readonly IActInstanceProvider provider;
        private readonly IActAuthenticator authenticator;
        private readonly IRateLimitService rateLimit;

        public SecureMessageAttribute(IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator, IRateLimitService rateLimit, ILog log)
        {
            this.parser = parser;
            this.provider = provider;
            this.authenticator = authenticator;
            this.rateLimit = rateLimit;
        }

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            var request = actionContext.Request;
            var claims = AuthMessageHandler.Authenticate(request, parser, provider, authenticator);

            if (claims == null)
            {
                // Returning here means no session is stored and the rate limit is not asked.
                actionContext.Response = request.CreateResponse(HttpStatusCode.Unauthorized);
                return;
            }

            // Stored before the rate check, so the property is set even when the answer is 429.
            request.Properties[ActFrameworkProperty] = provider.GetInstance(claims);

            if (!await rateLimit.IsAllowedAsync(claims.Database, claims.UserName))
            {
                // The action does not run, and the client gets 429 with an empty body.
                actionContext.Response = request.CreateResponse((HttpStatusCode)429);
            }
        }
    }
}
