using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using log4net;

namespace act.web.api.Internal.Handlers
{
    /// <summary>
    /// Logs an exception that escapes a handler or an action and answers its message as JSON: 401
    /// where the framework refused a logon, else 500.
    /// </summary>
    public class ActFrameworkExceptionHandler : IExceptionHandler
    {
        private readonly ILog log;

        public ActFrameworkExceptionHandler(ILog log)
        {
            this.log = log;
        }

        public Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            var status = context.Exception is UnauthorizedAccessException ? HttpStatusCode.Unauthorized : HttpStatusCode.InternalServerError;

            log.Error($"{context.Request.Method} {context.Request.RequestUri} failed", context.Exception);
            context.Result = new ResponseMessageResult(context.Request.CreateResponse(status, new { message = context.Exception.Message }));

            return Task.CompletedTask;
        }
    }
}
