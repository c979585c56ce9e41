// Stand-in for the OWIN self-host packages (Owin, Microsoft.Owin, Microsoft.Owin.Hosting,
// Microsoft.Owin.Host.HttpListener, Microsoft.Owin.Cors, Microsoft.AspNet.WebApi.Owin), not served
// here: serves the application on System.Net.HttpListener.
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

        /// <summary>The served URL's path that the request came under, such as /act.web.api.</summary>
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
        /// <summary>Allows any origin; answers a preflight with the requested method and headers.</summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use((context, next) =>
            {
                var headers = context.Request.Headers;
                if (headers["Origin"] == null)
                {
                    return next();
                }

                context.Response.AddHeader("Access-Control-Allow-Origin", headers["Origin"]);
                if (context.Request.HttpMethod != "OPTIONS" || headers["Access-Control-Request-Method"] == null)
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
            var invoker = new HttpMessageInvoker(server, false);

            return app.Use(async (context, next) =>
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                }

                foreach (var name in context.Request.Headers.AllKeys)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                request.SetRequestContext(new HttpRequestContext { Configuration = server.Configuration, VirtualPathRoot = context.PathBase });

                using (var response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                    {
                        context.Response.AddHeader(header.Key, string.Join(", ", header.Value));
                    }

                    context.Response.ContentLength64 = body.Length;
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
        /// <summary>Builds TStartup and serves every URL of the options until the result is disposed.</summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });

            var listener = new HttpListener();
            options.Urls.ForEach(url => listener.Prefixes.Add(url.TrimEnd('/') + "/"));
            listener.Start();
            var paths = options.Urls.Select(url => new Uri(url).AbsolutePath.TrimEnd('/')).ToList();
            Task.Run(() => Listen(listener, app, paths));

            return listener;
        }

        private static async Task Listen(HttpListener listener, AppBuilder app, List<string> paths)
        {
            while (listener.IsListening)
            {
                var listenerContext = await listener.GetContextAsync().ContinueWith(task => task.IsFaulted ? null : task.Result);
                if (listenerContext == null)
                {
                    continue;
                }

                var path = listenerContext.Request.Url.AbsolutePath;
                var context = new OwinContext { Request = listenerContext.Request, Response = listenerContext.Response, PathBase = paths.First(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) };

                _ = app.Invoke(context, 0).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        context.Response.StatusCode = 500;
                    }

                    context.Response.Close();
                });
            }
        }

        private class AppBuilder : IAppBuilder
        {
            private readonly List<Func<OwinContext, Func<Task>, Task>> middleware = new List<Func<OwinContext, Func<Task>, Task>>();

            public IAppBuilder Use(Func<OwinContext, Func<Task>, Task> handler)
            {
                middleware.Add(handler);
                return this;
            }

            public Task Invoke(OwinContext context, int index)
            {
                return index < middleware.Count ? middleware[index](context, () => Invoke(context, index + 1)) : Task.CompletedTask;
            }
        }
    }
}
