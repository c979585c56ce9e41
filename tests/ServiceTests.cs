/*
 * Integration tests that start the Web API service on a free loopback port and call it over HTTP
 * with one shared client. Each test sends requests through Request and Get, or reads status and
 * body through Call, and asserts on the results. Credentials come from Basic, and Bearer trades
 * them at "authorize" for a token. The tests cover CORS, token issue and refusal, cache refresh,
 * the secure message filter's rate limit, batching, Swagger docs, compression and version
 * resolution.
 */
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
    /// <summary>
    /// Target controller for the filter, batch and docs tests; its routes appear in Swagger as
    /// /api/Probe and /api/Probe/{id}.
    /// </summary>
    public class ProbeController : ApiController
    {
        /// <summary>Whether the instance reached the action.</summary>
        public bool Get() => Request.Properties[SecureMessageAttribute.ActFrameworkProperty] is ActFramework;

        /// <summary>
        /// Echoes the id, so the docs get a second operation with a route parameter.
        /// </summary>
        public int Get(int id) => id;
    }

    public class Service : ActWebApiService
    {
        public readonly string Url;

        /// <summary>
        /// Binding port 0 lets the OS pick a free port. The listener is stopped so the service can
        /// bind that port, which OnStart receives as its only argument.
        /// </summary>
        public Service()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            OnStart(new[] { port.ToString() });
            Url = $"http://localhost:{port}/act.web.api/";
        }
    }

    public class ServiceTests
    {
        /// <summary>
        /// Shared by every test; all calls block on .Result.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Static initializers run in declaration order, so this listener is already running before
        /// the Service below is constructed.
        /// </summary>
        private static readonly HttpListener RateLimitStandIn = RateLimit.Program.Start("http://localhost:18931/", 3);
        private static readonly string Url = new Service().Url;

        /// <summary>A GET with headers as name, value pairs.</summary>
        private HttpRequestMessage Request(string path, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Url + path);
            for (var i = 0; i < headers.Length; i += 2)
            {
                request.Headers.Add(headers[i], headers[i + 1]);
            }

            return request;
        }

        private HttpResponseMessage Get(string path, params string[] headers) => Client.SendAsync(Request(path, headers)).Result;

        /// <summary>Status and body, as "401 {...}".</summary>
        private string Call(string path, params string[] headers)
        {
            var response = Get(path, headers);
            return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Yields two header pairs: the database name, then Basic auth with the UTF-8 credentials
        /// in Base64. Skip(2) on the result keeps only the database name.
        /// </summary>
        private static string[] Basic(string credentials, string database = "Sample") =>
            new[] { "Act-Database-Name", database, "Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials)) };

        /// <summary>
        /// Takes the token from the body of a Basic "authorize" call. The result has no database
        /// header, only Authorization.
        /// </summary>
        private string[] Bearer(string credentials = "admin:admin123") => new[] { "Authorization", "Bearer " + Call("authorize", Basic(credentials)).Substring(4) };

        [Fact]
        public void ServesWebApiWithCors()
        {
            // The route does not exist, yet the reply must still carry the CORS origin header.
            var response = Get("api/nothing", "Origin", "http://a.test");
            var preflight = Request("api/probe", "Origin", "http://a.test", "Access-Control-Request-Method", "PUT");
            preflight.Method = HttpMethod.Options;

            Assert.Contains("No HTTP resource", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("http://a.test", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("PUT", Client.SendAsync(preflight).Result.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void AuthorizeGivesATokenForBasicAndANewOneForBearer() => Assert.StartsWith("200 ey", Call("authorize", Bearer()));

        [Fact]
        public void AuthorizeRefusesAndAnswersErrorsAsJson()
        {
            var bearer = Bearer();
            // Replaces the token's last two characters so that its signature no longer matches.
            bearer[1] = bearer[1].Remove(bearer[1].Length - 2) + "xx";

            // The header sets are none, a non-Basic scheme, a wrong password, Authorization
            // without a database name, and the altered token; each must get 401.
            Assert.All(new[] { new string[0], new[] { "Authorization", "Digest x" }, Basic("admin:wrong"), Basic("admin:admin123").Skip(2).ToArray(), bearer },
                headers => Assert.StartsWith("401", Call("authorize", headers)));
            // An unknown database is a 500 with a JSON message, not a 401.
            Assert.Matches("^500 {\\s*\"message\": \"The database 'Missing'", Call("authorize", Basic("admin:admin123", "Missing")));
        }

        [Fact]
        public void CacheRefreshDropsTheDatabaseSessions()
        {
            var bearer = Bearer();

            // The body must be a number starting with 1–9, so at least one session was dropped.
            Assert.Matches("^200 [1-9]", Call("api/cache-refresh", bearer));
            // After the refresh, the token used for it is refused.
            Assert.StartsWith("401", Call("authorize", bearer));
            Assert.StartsWith("401", Call("api/cache-refresh"));
        }

        [Fact]
        public void SecureMessageFilterAuthenticatesAndLimits()
        {
            var bearer = Bearer("alice:wonderland");

            Assert.StartsWith("401", Call("api/probe"));
            Assert.Equal("200 true", Call("api/probe", bearer));
            // 3 calls a minute: one of the next 6 is refused, even across a minute's turn.
            Assert.Contains(Enumerable.Range(0, 6).Select(i => Call("api/probe", bearer)), reply => reply.StartsWith("429"));
        }

        [Fact]
        public void BatchAnswersEachPart()
        {
            // The first part has valid credentials and the second has none, so the replies must
            // come back in that order, as 200 then 401.
            var batch = new MultipartContent("mixed") { new HttpMessageContent(Request("authorize", Basic("admin:admin123"))), new HttpMessageContent(Request("authorize")) };
            var parts = Client.PostAsync(Url + "api/$batch", batch).Result.Content.ReadAsMultipartAsync().Result.Contents;

            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.Unauthorized }, parts.Select(part => part.ReadAsHttpResponseMessageAsync().Result.StatusCode).ToArray());
        }

        [Fact]
        public void DocsDescribeTheControllers()
        {
            // The summary checked below is taken from ProbeController.Get's XML doc comment.
            var paths = JObject.Parse(Call("swagger/docs/v1").Substring(4))["paths"];

            Assert.Equal("Whether the instance reached the action.", (string)paths["/api/Probe"]["get"]["summary"]);
            Assert.Equal("Probe_Get", (string)paths["/api/Probe"]["get"]["operationId"]);
            Assert.Equal("Probe_Get_id", (string)paths["/api/Probe/{id}"]["get"]["operationId"]);
            Assert.StartsWith("404", Call("swagger/docs/v2"));
        }

        [Fact]
        public void CompressesRepliesAtTheThresholdThatTheClientAccepts()
        {
            // With both br and gzip offered, the reply comes back as gzip.
            var gzip = Get("swagger/docs/v1", "Accept-Encoding", "br, gzip").Content;

            Assert.Equal("gzip", gzip.Headers.ContentEncoding.Single());
            // With only br offered, the reply is plain, so it serves as the expected text for the
            // decompressed gzip body.
            Assert.Equal(Call("swagger/docs/v1", "Accept-Encoding", "br").Substring(4), new StreamReader(new GZipStream(gzip.ReadAsStreamAsync().Result, CompressionMode.Decompress)).ReadToEnd());
            // The short error reply on the unknown route stays uncompressed even though gzip is
            // accepted.
            Assert.Empty(Get("api/nothing", "Accept-Encoding", "gzip").Content.Headers.ContentEncoding);
        }

        [Fact]
        public void VersionSupportFollowsTheRouteConstraint()
        {
            // Builds a route whose apiVersion is held to the regex v1|v2 and asks whether it
            // supports the given version.
            bool Supports(string version) => Startup.ResolveVersionSupportByRouteConstraint(new ApiDescription
            {
                Route = new HttpRoute("{apiVersion}", null, new HttpRouteValueDictionary { ["apiVersion"] = new RegexRouteConstraint("v1|v2") })
            }, version);

            Assert.True(Supports("v2"));
            Assert.False(Supports("v3"));
            // With no apiVersion constraint on the route, no version is supported.
            Assert.False(Startup.ResolveVersionSupportByRouteConstraint(new ApiDescription { Route = new HttpRoute("x") }, "v1"));
        }
    }
}
