using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Routing;
using System.Web.Http.Routing.Constraints;
using act.web.api.hosting;
using act.web.api.Security;
using Act.Framework;
using Newtonsoft.Json.Linq;
using Xunit;

namespace act.web.api.tests
{
    public class ProbeController : ApiController
    {
        /// <summary>Tells whether the framework instance reached the action.</summary>
        public bool Get() => Request.Properties[SecureMessageAttribute.ActFrameworkProperty] is ActFramework;

        public int Get(int id) => id;
    }

    /// <summary>The service started as mono-service starts it, and the rate-limit stand-in that App.config names.</summary>
    public class Service : ActWebApiService, IDisposable
    {
        public readonly string Url;
        private readonly HttpListener rateLimit = RateLimit.Program.Start("http://localhost:18931/", 3);

        public Service()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            OnStart(new[] { port.ToString() });
            Url = $"http://localhost:{port}/act.web.api/";
        }

        public void Dispose()
        {
            OnStop();
            rateLimit.Close();
        }
    }

    public class ServiceTests : IClassFixture<Service>
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly string url;

        public ServiceTests(Service service) => url = service.Url;

        /// <summary>A GET with the headers given as name, value pairs.</summary>
        private HttpRequestMessage Get(string path, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url + path);
            for (var i = 0; i < headers.Length; i += 2)
            {
                request.Headers.Add(headers[i], headers[i + 1]);
            }

            return request;
        }

        private HttpResponseMessage Send(HttpRequestMessage request) => Client.SendAsync(request).Result;

        private static string Basic(string credentials) => "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials));

        private string Token(string credentials = "admin:admin123") =>
            Send(Get("authorize", "Authorization", Basic(credentials), "Act-Database-Name", "Sample")).Content.ReadAsStringAsync().Result;

        [Fact]
        public void ServesWebApiWithCors()
        {
            var response = Send(Get("api/nothing", "Origin", "http://a.test"));
            var preflight = new HttpRequestMessage(HttpMethod.Options, url + "api/probe");
            preflight.Headers.Add("Origin", "http://a.test");
            preflight.Headers.Add("Access-Control-Request-Method", "DELETE");

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Contains("No HTTP resource", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("http://a.test", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("DELETE", Send(preflight).Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void AuthorizeIssuesATokenForBasicAndANewOneForBearer()
        {
            var renewed = Send(Get("authorize", "Authorization", "Bearer " + Token()));

            Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
            Assert.Equal(3, renewed.Content.ReadAsStringAsync().Result.Split('.').Length);
        }

        [Fact]
        public void AuthorizeRefusals()
        {
            var token = Token();

            Assert.All(new[]
            {
                Get("authorize"),
                Get("authorize", "Authorization", "Digest x", "Act-Database-Name", "Sample"),
                Get("authorize", "Authorization", Basic("admin:wrong"), "Act-Database-Name", "Sample"),
                Get("authorize", "Authorization", Basic("admin:admin123")),
                Get("authorize", "Authorization", "Bearer " + token.Remove(token.Length - 2) + "xx")
            }, request => Assert.Equal(HttpStatusCode.Unauthorized, Send(request).StatusCode));
        }

        [Fact]
        public void ExceptionHandlerAnswersJson()
        {
            var response = Send(Get("authorize", "Authorization", Basic("admin:admin123"), "Act-Database-Name", "Missing"));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Missing", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["message"]);
        }

        [Fact]
        public void CacheRefreshDropsTheDatabaseSessions()
        {
            var bearer = "Bearer " + Token();
            var response = Send(Get("api/cache-refresh", "Authorization", bearer));

            Assert.True(int.Parse(response.Content.ReadAsStringAsync().Result) >= 1);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(Get("authorize", "Authorization", bearer)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(Get("api/cache-refresh")).StatusCode);
        }

        [Fact]
        public void SecureMessageFilterAuthenticatesAndLimits()
        {
            var bearer = "Bearer " + Token("alice:wonderland");

            Assert.Equal(HttpStatusCode.Unauthorized, Send(Get("api/probe")).StatusCode);
            Assert.Equal("true", Send(Get("api/probe", "Authorization", bearer)).Content.ReadAsStringAsync().Result);
            // 3 calls a minute: one of the next 6 is refused, even across a minute's turn.
            Assert.Contains((HttpStatusCode)429, Enumerable.Range(0, 6).Select(i => Send(Get("api/probe", "Authorization", bearer)).StatusCode));
        }

        [Fact]
        public void BatchAnswersEachPart()
        {
            var batch = new MultipartContent("mixed")
            {
                new HttpMessageContent(Get("authorize", "Authorization", Basic("admin:admin123"), "Act-Database-Name", "Sample")),
                new HttpMessageContent(Get("authorize"))
            };
            var parts = Client.PostAsync(url + "api/$batch", batch).Result.Content.ReadAsMultipartAsync().Result.Contents;

            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.Unauthorized }, parts.Select(part => part.ReadAsHttpResponseMessageAsync().Result.StatusCode).ToArray());
        }

        [Fact]
        public void DocsDescribeTheControllers()
        {
            var paths = JObject.Parse(Client.GetStringAsync(url + "swagger/docs/v1").Result)["paths"];

            Assert.Equal("Probe_Get", (string)paths["/api/Probe"]["get"]["operationId"]);
            Assert.Equal("Tells whether the framework instance reached the action.", (string)paths["/api/Probe"]["get"]["summary"]);
            Assert.Equal("Probe_Get_id", (string)paths["/api/Probe/{id}"]["get"]["operationId"]);
            Assert.Equal("path", (string)paths["/api/Probe/{id}"]["get"]["parameters"][0]["in"]);
            Assert.Equal(HttpStatusCode.NotFound, Send(Get("swagger/docs/v2")).StatusCode);
        }

        [Fact]
        public void CompressesRepliesAtTheThresholdThatTheClientAccepts()
        {
            string Fetch(string path, string encoding, string expected)
            {
                var content = Send(Get(path, "Accept-Encoding", encoding)).Content;
                var body = content.ReadAsStreamAsync().Result;
                Assert.Equal(expected, content.Headers.ContentEncoding.SingleOrDefault());
                return new StreamReader(expected == "gzip" ? new GZipStream(body, CompressionMode.Decompress) : expected == "deflate" ? new DeflateStream(body, CompressionMode.Decompress) : body).ReadToEnd();
            }

            var docs = Fetch("swagger/docs/v1", "br", null);

            Assert.Equal(docs, Fetch("swagger/docs/v1", "br, gzip", "gzip"));
            Assert.Equal(docs, Fetch("swagger/docs/v1", "deflate", "deflate"));
            Assert.Contains("No HTTP resource", Fetch("api/nothing", "gzip", null));
        }

        [Fact]
        public void VersionSupportFollowsTheRouteConstraint()
        {
            bool Supports(object constraint, string version) => Startup.ResolveVersionSupportByRouteConstraint(
                new ApiDescription { Route = new HttpRoute("{apiVersion}", null, new HttpRouteValueDictionary { ["apiVersion"] = constraint }) }, version);

            Assert.False(Startup.ResolveVersionSupportByRouteConstraint(new ApiDescription { Route = new HttpRoute("x") }, "v1"));
            Assert.True(Supports(new RegexRouteConstraint("v1|v2"), "v2"));
            Assert.False(Supports(new RegexRouteConstraint("v1|v2"), "v3"));
        }
    }
}
