/*
 * Terminal message handlers and an exception handler for Web API. AuthMessageHandler checks the
 * request through the static Authenticate and answers either 401 or a signed token for the claims.
 * CacheMessageHandler keeps that check but overrides Reply to drop the sessions of the caller's
 * database. ActFrameworkExceptionHandler turns the exceptions it is given into a JSON message.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Batch;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using act.web.api.Auth;
using act.web.api.Models;
using log4net;

namespace act.web.api.Internal.Handlers
{
    public class AuthMessageHandler : HttpMessageHandler
    {
        protected readonly IJsonWebTokenParser Parser;
        protected readonly IActInstanceProvider Provider;
        private readonly IActAuthenticator authenticator;

        public AuthMessageHandler(IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator, ILog log)
        {
            Parser = parser;
            Provider = provider;
            this.authenticator = authenticator;
        }

        /// <summary>
        /// Shared with the secure message filter: Basic with an Act-Database-Name header logs on in a
        /// new session, Bearer takes a token whose session is held. Returns its claims, or null.
        /// </summary>
        public static TokenClaims Authenticate(HttpRequestMessage request, IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator)
        {
            // Lowering lets Bearer and bearer match; with no Authorization header the scheme is
            // null and the parameter empty.
            var scheme = request.Headers.Authorization?.Scheme.ToLowerInvariant();
            var parameter = request.Headers.Authorization?.Parameter ?? "";

            if (scheme == "bearer")
            {
                var claims = parser.Parse(parameter);

                // A token that verifies is still refused once its session has been dropped, for
                // example by a refresh of its database.
                return claims != null && provider.GetInstance(claims) != null ? claims : null;
            }

            // Any scheme other than Basic decodes an empty string, whose split has one element and
            // so gives null below, as does text without a colon. Splitting at the first colon only
            // turns ann:a:b into user ann and password a:b.
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(scheme == "basic" ? parameter : "")).Split(new[] { ':' }, 2);

            // Only the first Act-Database-Name value is used, and without that header no logon is
            // tried.
            return credentials.Length == 2 && request.Headers.TryGetValues("Act-Database-Name", out var databases)
                ? authenticator.Logon(credentials[0], credentials[1], databases.First())
                : null;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var claims = Authenticate(request, Parser, Provider, authenticator);

            return Task.FromResult(claims == null ? request.CreateResponse(HttpStatusCode.Unauthorized) : Reply(request, claims));
        }

        protected virtual HttpResponseMessage Reply(HttpRequestMessage request, TokenClaims claims)
        {
            // The token is the whole plain-text body, with the default status 200.
            return new HttpResponseMessage { Content = new StringContent(Parser.Create(claims)) };
        }
    }

    public class CacheMessageHandler : AuthMessageHandler
    {
        public CacheMessageHandler(IJsonWebTokenParser parser, IActInstanceProvider provider, IActAuthenticator authenticator, ILog log)
            : base(parser, provider, authenticator, log)
        {
        }

        protected override HttpResponseMessage Reply(HttpRequestMessage request, TokenClaims claims)
        {
            // The count includes the session that this request's own Basic logon may just have
            // opened.
            return request.CreateResponse(HttpStatusCode.OK, Provider.Refresh(claims.Database));
        }
    }

    public class ApiBatchHandler : DefaultHttpBatchHandler
    {
        public ApiBatchHandler(HttpServer server)
            : base(server)
        {
        }
    }

    /// <summary>401 for a logon that the framework refused, else 500.</summary>
    public class ActFrameworkExceptionHandler : ExceptionHandler
    {
        private readonly ILog log;

        public ActFrameworkExceptionHandler(ILog log)
        {
            this.log = log;
        }

        public override void Handle(ExceptionHandlerContext context)
        {
            // The is test also sends derived exception types to 401; the exception message reaches
            // the client either way.
            var status = context.Exception is UnauthorizedAccessException ? HttpStatusCode.Unauthorized : HttpStatusCode.InternalServerError;

            log.Error(context.Request.RequestUri, context.Exception);
            context.Result = new ResponseMessageResult(context.Request.CreateResponse(status, new { message = context.Exception.Message }));
        }
    }
}
