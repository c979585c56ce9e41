using System.Web.Http;
using System.Web.Http.Batch;

namespace act.web.api.Internal.Handlers
{
    /// <summary>The $batch route: each part goes through the server like a direct call.</summary>
    public class ApiBatchHandler : DefaultHttpBatchHandler
    {
        public ApiBatchHandler(HttpServer server)
            : base(server)
        {
        }
    }
}
