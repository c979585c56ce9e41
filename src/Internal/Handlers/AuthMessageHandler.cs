using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using act.web.api.Auth;
using act.web.api.Models;
using act.web.api.Security;
using log4net;

namespace act.web.api.Internal.Handlers
{
    /// <summary>
    /// The authorize route: answers an authenticated request with a new bearer token for its session.
    /// </summary>
    public class AuthMessageHandler : HttpMessageHandler
    {
        #region Ctor

        public AuthMessageHandler(IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator, ILog log)
        {
            Parser = parser;
            Provider = provider;
            this.authenticator = authenticator;
            this.log = log;
        }

        #endregion

        #region Variables

        protected readonly IJsonWebTokenParser Parser;
        protected readonly IActInstanceProvider Provider;
        private readonly IActAuthenticator authenticator;
        private readonly ILog log;

        #endregion

        #region Methods

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var claims = ActAuthentication.Authenticate(request, Parser, Provider, authenticator);

            if (claims == null)
            {
                log.Info($"{request.RequestUri.AbsolutePath} refused: no valid credentials or token");
            }

            return Task.FromResult(claims == null ? request.CreateResponse(HttpStatusCode.Unauthorized) : Reply(request, claims));
        }

        protected virtual HttpResponseMessage Reply(HttpRequestMessage request, TokenClaims claims)
        {
            return new HttpResponseMessage { Content = new StringContent(Parser.Create(claims)) };
        }

        #endregion
    }
}
