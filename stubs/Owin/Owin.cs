// Stand-in for the OWIN self-host, CORS and Web API middleware packages, not served here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Owin;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public HttpListenerRequest Request;
        public HttpListenerResponse Response;
        public string PathBase;
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<OwinContext, Func<Task>, Task> middleware);
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// The options argument is ignored in this stub, which always echoes the request's Origin,
        /// method and headers back; Katana's UseCors applies the policy the given options describe.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use((context, next) =>
            {
                var headers = context.Request.Headers;
                if (headers["Origin"] != null)
                {
                    context.Response.AddHeader("Access-Control-Allow-Origin", headers["Origin"]);
                }

                if (headers["Origin"] == null || context.Request.HttpMethod != "OPTIONS" || headers["Access-Control-Request-Method"] == null)
                {
                    return next();
                }

                context.Response.AddHeader("Access-Control-Allow-Methods", headers["Access-Control-Request-Method"]);
                context.Response.AddHeader("Access-Control-Allow-Headers", headers["Access-Control-Request-Headers"] ?? "");
                return Task.CompletedTask;
            });
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpServer server)
        {
            return app.Use(async (context, next) =>
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                request.Content = new StreamContent(context.Request.InputStream);
                foreach (var name in context.Request.Headers.AllKeys)
                {
                    if (!request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name)))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
                    }
                }

                request.SetRequestContext(new HttpRequestContext { Configuration = server.Configuration, VirtualPathRoot = context.PathBase });

                using (var response = await new HttpMessageInvoker(server, false).SendAsync(request, CancellationToken.None))
                {
                    var content = response.Content ?? new ByteArrayContent(new byte[0]);
                    context.Response.StatusCode = (int)response.StatusCode;
                    var body = await content.ReadAsByteArrayAsync();
                    context.Response.ContentLength64 = body.Length;
                    foreach (var header in response.Headers.Concat(content.Headers).Where(h => h.Key != "Content-Length"))
                    {
                        context.Response.AddHeader(header.Key, string.Join(", ", header.Value));
                    }

                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            });
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public List<string> Urls { get; } = new List<string>();

        public int Port { get; set; }
    }

    public static class WebApp
    {
        /// <summary>
        /// This stub reads only Urls, needs at least one entry in it and ignores Port, whereas
        /// Katana's StartOptions also lets Port alone choose the address when Urls is empty.
        /// </summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var middleware = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { middleware });

            var listener = new HttpListener();
            options.Urls.ForEach(url => listener.Prefixes.Add(url.TrimEnd('/') + "/"));
            listener.Start();

            var pathBase = new Uri(options.Urls[0]).AbsolutePath.TrimEnd('/');
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    middleware.Serve(new OwinContext { Request = context.Request, Response = context.Response, PathBase = pathBase });
                }
            });

            return listener;
        }

        private class AppBuilder : List<Func<OwinContext, Func<Task>, Task>>, IAppBuilder
        {
            public IAppBuilder Use(Func<OwinContext, Func<Task>, Task> handler)
            {
                Add(handler);
                return this;
            }

            public void Serve(OwinContext context)
            {
                Invoke(context, 0).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        context.Response.StatusCode = 500;
                    }

                    context.Response.Close();
                });
            }

            private Task Invoke(OwinContext context, int index)
            {
                return index < Count ? this[index](context, () => Invoke(context, index + 1)) : Task.CompletedTask;
            }
        }
    }
}
